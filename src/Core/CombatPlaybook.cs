using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The companion's per-creature combat knowledge, looked up by world prefab: which defence each attack should be
    /// answered with, the windup before it and the recovery after it. Whether a specific instance manages the defence
    /// is decided by the guarded-damage simulation (AtlasMatchup) and the captured timings, not by anything here.
    ///
    /// Every lookup is guarded by AttackTimings.Version, so entries built against one timing table do not outlive it.
    /// </summary>
    public static class CombatPlaybook
    {
        // Per-biome resistance potion, derived rather than transcribed. A biome earns a resist when it is freezing or
        // its creatures' playbooks Require a poison resist, which is what the data already says about them.
        private static string[] biomeEffects;

        /// <summary>Instance names carry a "(Clone)" suffix; the atlas spelling does not.</summary>
        public static string Normalize(string prefab)
        {
            string n = prefab ?? "";
            int clone = n.IndexOf("(Clone)", StringComparison.Ordinal);
            if (clone >= 0) n = n.Substring(0, clone);
            return n.Trim();
        }

        /// <summary>Null when nothing is known - the caller falls back to its own read rather than to a guess here.</summary>
        public static PlaybookEntry Find(string prefab)
        {
            string name = Normalize(prefab);
            // An empty name returns before the cache is touched, so it is never recorded in
            // Unknown.
            if (name.Length == 0) return null;

            // Sync runs before the cache read, so entries built against an earlier timing version
            // are dropped before one could be returned.
            Sync();

            if (Entries.TryGetValue(name, out PlaybookEntry known)) return known;
            // Unknown remembers names the catalog lacks, so repeated misses skip the catalog
            // lookup. It is cleared together with Entries.
            if (Unknown.Contains(name)) return null;

            var creature = AtlasData.Catalog.Creature(name);
            if (creature == null) { Unknown.Add(name); return null; }

            var built = CombatPlaybookBuilder.Build(AtlasData.Catalog, creature);
            Entries[name] = built;
            return built;
        }

        /// <summary>A table keeps the timings it was built against; a recaptured table does not.</summary>
        private static void Sync()
        {
            // This is an equality test, so any change of Version resets the caches, not only an
            // increase.
            if (builtForTimings == AttackTimings.Version) return;
            Entries.Clear();
            Unknown.Clear();
            biomeEffects = null;
            builtForTimings = AttackTimings.Version;
        }

        /// <summary>
        /// -1 matches the initial value, so the next Sync records the current version again.
        /// </summary>
        public static void Clear() { Entries.Clear(); Unknown.Clear(); biomeEffects = null; builtForTimings = -1; }

        /// <summary>The whole table, for tooling that wants to walk it rather than ask instance by instance.</summary>
        public static List<PlaybookEntry> BuildAll(AtlasCatalog catalog, bool weapons = false)
        {
            // This builds fresh entries. It neither reads nor fills the Find cache and does not
            // look at the timing version.
            var list = new List<PlaybookEntry>(catalog.Creatures.Length);
            foreach (var c in catalog.Creatures)
            {
                var entry = CombatPlaybookBuilder.Build(catalog, c);
                if (weapons) CombatPlaybookBuilder.FillWeapons(catalog, entry, 3);
                list.Add(entry);
            }
            return list;
        }

        /// <summary>
        /// The defence an incoming attack wants, with the enemy's own say. <paramref name="attack"/> is this instance's
        /// row. The guarded-damage simulation (AtlasMatchup) decides whether block and parry hold against the actual hit;
        /// the playbook's preferred defence is kept where the simulation allows it.
        /// </summary>
        public static PlaybookJudgement Judge(PlaybookAttack attack, int level, in AtlasDefense defense,
                                              float maxStamina, float dodgeStamina, int playersNearby = 1, int worldLevel = 0)
        {
            var none = new PlaybookJudgement { Defence = attack.Defence, Roll = attack.Roll, Why = attack.WhyDefence };
            // A non-damaging attack keeps the playbook's own answer and never reaches the
            // simulation.
            if (!attack.Damaging) { none.Defence = attack.Defence; return none; }

            // Level is floored at 1, so zero or negative levels are evaluated as level 1.
            var threat = AtlasMatchup.EvaluateThreat(attack.Source, Math.Max(1, level), in defense, maxStamina, dodgeStamina, playersNearby, worldLevel);
            // ParryWorks needs two things. The simulation must land the hit as a parry, and the
            // parried damage must be at most 20% of max health, with max health floored at 1. At
            // 150 max health a parried hit must come to 30 or less.
            var j = new PlaybookJudgement
            {
                GuardAvailable = threat.GuardAvailable,
                Roll = attack.Roll,
                BlockSafe = threat.BlockSafe,
                ParryWorks = threat.ParryAvailable && threat.Parried.Guard == AtlasGuard.Parry && threat.Parried.Final <= 0.2f * Math.Max(1f, defense.MaxHealth),
                ParryWorth = threat.ParryWorth,
                RollNeeded = threat.RollNeeded,
                Lethal = threat.LethalUnblocked,
                Unblocked = threat.Unblocked.Final,
                Blocked = threat.Blocked.Final,
                Parried = threat.Parried.Final
            };

            // Parry, Block and Roll are weighed against the simulation here. Any other playbook
            // defence keeps the playbook's own Defence and Why.
            switch (attack.Defence)
            {
                case PlaybookDefence.Parry:
                    // A bought stagger is not worth it against a staggerImmune target when the block is safe and
                    // the parry saves next to nothing over it.
                    bool staggerBuys = !attack.StaggerImmuneTarget || !j.BlockSafe || j.Blocked - j.Parried >= 0.05f * Math.Max(1f, defense.MaxHealth);
                    // The fallback order is parry, then block, then roll as the last resort. With
                    // a stagger-immune target and a safe block at 200 max health, the parry must
                    // save at least 10 over the block to be kept.
                    if (j.ParryWorks && staggerBuys) { j.Defence = PlaybookDefence.Parry; j.Why = "parry"; }
                    else if (j.BlockSafe) { j.Defence = PlaybookDefence.Block; j.Why = j.ParryWorks ? "parry-no-stagger:block" : "parry-unavailable:block"; }
                    else { j.Defence = PlaybookDefence.Roll; j.Why = "parry-unavailable:roll"; }
                    break;
                case PlaybookDefence.Block:
                    if (j.BlockSafe) { j.Defence = PlaybookDefence.Block; j.Why = "block"; }
                    else { j.Defence = PlaybookDefence.Roll; j.Why = "block-unsafe:roll"; }
                    break;
                case PlaybookDefence.Roll:
                    // A keeper with a safe shield and no need for motion should not roll: the guarded hit costs
                    // next to nothing. The simulation decides.
                    if (j.BlockSafe && !j.RollNeeded && !j.Lethal && j.Blocked <= 0.05f * Math.Max(1f, defense.MaxHealth)) { j.Defence = PlaybookDefence.Block; j.Why = "roll-unneeded:block"; }
                    else { j.Defence = PlaybookDefence.Roll; j.Why = "roll"; }
                    break;
                default:
                    j.Defence = attack.Defence; j.Why = attack.WhyDefence;
                    break;
            }

            // This is computed after the switch, so it reflects a parry that was downgraded to
            // block or roll.
            j.ParryStaggers = j.Defence == PlaybookDefence.Parry && !attack.StaggerImmuneTarget;
            return j;
        }

        /// <summary>
        /// What a fighter would do with the judgement in hand: a guard the playbook answers with the shield drops its
        /// follow-up dodge, and a block the playbook answers with motion becomes a dodge.
        /// </summary>
        public static DefenseChoice Reorder(DefenseChoice choice, bool blockSafe, bool dodgeUsable, in PlaybookJudgement judgement, out string reason)
        {
            reason = "";
            // Only block choices are touched, and only when both block and dodge are usable.
            // Otherwise the choice comes back unchanged with an empty reason.
            if (!blockSafe || !dodgeUsable || (choice != DefenseChoice.Block && choice != DefenseChoice.BlockThenDodge)) return choice;

            switch (judgement.Defence)
            {
                case PlaybookDefence.Block:
                case PlaybookDefence.Parry:
                    // BlockThenDodge drops its dodge only when the simulation also calls the block
                    // safe. A plain Block is left alone.
                    if (choice == DefenseChoice.BlockThenDodge && judgement.BlockSafe) { reason = "playbook: the shield (" + judgement.Defence + ") answers this attack"; return DefenseChoice.Block; }
                    break;
                case PlaybookDefence.Roll:
                case PlaybookDefence.StepOut:
                    // Only a plain Block becomes a dodge; BlockThenDodge already carries motion
                    // and stays as it is.
                    if (choice == DefenseChoice.Block) { reason = "playbook: " + judgement.Defence + " answers this attack, not the shield"; return DefenseChoice.Dodge; }
                    break;
            }
            return choice;
        }

        /// <summary>
        /// A roll heading off one attack's lines: the away direction turned by the roll's angle, to the side
        /// <paramref name="sign"/> picks. False when there is no roll or no usable away direction.
        /// </summary>
        public static bool RollHeading(PlaybookRoll roll, float awayX, float awayZ, int sign, out float x, out float z)
        {
            x = z = 0f;
            float length = (float)Math.Sqrt(awayX * awayX + awayZ * awayZ);
            // Zero and non-finite away vectors are rejected, and so is default(PlaybookRoll),
            // which counts as no roll.
            if (float.IsNaN(length) || float.IsInfinity(length) || length <= 0.001f || roll == default(PlaybookRoll)) return false;

            float ax = awayX / length;
            float az = awayZ / length;

            float degrees;
            switch (roll)
            {
                // At 135 degrees the heading leans back toward the attack's source rather than
                // away from it.
                case PlaybookRoll.Through: degrees = 135f; break;
                case PlaybookRoll.Aside: degrees = 90f; break;
                default: degrees = 0f; break;
            }

            // A sign of zero counts as positive. With away (1,0), Aside and sign +1, the angle is
            // 90 degrees and the heading is (0,-1). The result is always unit length.
            float angle = degrees * (sign < 0 ? -1f : 1f) * (float)Math.PI / 180f;
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle);
            x = ax * c + az * s; z = -ax * s + az * c;
            return true;
        }

        /// <summary>
        /// The point to walk to for a behind-the-shoulder angle at <paramref name="distance"/> off the enemy, or with
        /// <paramref name="neverBehind"/> the mirrored angle in front of it.
        /// The enemy's forward is the flank's reference; <paramref name="fromX"/>/<paramref name="fromZ"/> decides
        /// which side of it the point sits on. False if the bearing cannot be produced finite.
        /// </summary>
        public static bool FlankPoint(float enemyX, float enemyZ, float forwardX, float forwardZ,
                                      float fromX, float fromZ, float distance, out float pointX, out float pointZ,
                                      bool neverBehind = false)
        {
            pointX = pointZ = 0f;
            float fl = (float)Math.Sqrt(forwardX * forwardX + forwardZ * forwardZ);
            // The test !(distance > 0f) also rejects NaN.
            if (float.IsNaN(fl) || float.IsInfinity(fl) || fl <= 0.001f || !(distance > 0f) || float.IsNaN(distance) || float.IsInfinity(distance)) return false;

            float fx = forwardX / fl, fz = forwardZ / fl;
            // r is forward turned a quarter to the right. A forward of (0,1) gives r = (1,0).
            float rx = fz, rz = -fx;
            // A companion exactly on the forward line counts as the positive side.
            float side = ((fromX - enemyX) * rx + (fromZ - enemyZ) * rz) >= 0f ? 1f : -1f;
            // 70 degrees off dead astern keeps the point off the enemy's bearing.
            const float cos70 = 0.342f, sin70 = 0.940f;
            // With enemy at the origin facing (0,1), from at (2,0) and distance 3, the point is
            // about (2.82,-1.03). The offset keeps length 3 because 0.342 squared plus 0.940
            // squared is about 1.
            float back = neverBehind ? -cos70 : cos70;
            pointX = enemyX + (-fx * back + rx * side * sin70) * distance;
            pointZ = enemyZ + (-fz * back + rz * side * sin70) * distance;
            return true;
        }

        /// <summary>Whether an attack is held off by being inside its deny distance.</summary>
        public static bool DeniesAttack(PlaybookAttack a, float distance)
            => a != null && a.DenyInside > 0f && IsDistance(distance) && distance < a.DenyInside;

        /// <summary>Where a heavy closes to when something has it at range; 0 when the entry names no distance.</summary>
        public static float GapCloserStand(PlaybookEntry e)
            => (e != null && e.CloseMeleeMeters > 0f) ? Math.Max(1f, e.CloseMeleeMeters - 1f) : 0f;

        /// <summary>Whether the entry says to close in from <paramref name="distance"/>. Unmeasured does not.</summary>
        public static bool GapCloserCloseIn(PlaybookEntry e, float distance)
        {
            float stand = GapCloserStand(e);
            // A stand of 0, or a NaN or negative distance, never closes in.
            return stand > 0f && IsDistance(distance) && distance > stand;
        }

        /// <summary>Whether <paramref name="distance"/> is inside the entry's ranged denial distance.</summary>
        public static bool DeniesRanged(PlaybookEntry e, float distance)
            => e != null && e.DenyRangeMeters > 0f && IsDistance(distance) && distance < e.DenyRangeMeters;

        /// <summary>Whether the denial distance closes off all of the entry's ranged attacks.</summary>
        public static bool CloseInDenies(PlaybookEntry e) => e != null && e.DenyRangeMeters > 0f && e.DenyAllRanged;

        /// <summary>How near a keeper closes against a ranged attacker - one metre inside the denial distance.</summary>
        public static float CloseInDistance(PlaybookEntry e)
            => (e != null && e.DenyRangeMeters > 0f) ? Math.Max(1f, e.DenyRangeMeters - 1f) : 0f;

        /// <summary>
        /// Whether a ranged attack is live at <paramref name="distance"/>: within its reach and outside its own
        /// inside-distance. A distance that is not finite and non-negative answers false.
        /// </summary>
        public static bool RangedLiveAt(PlaybookEntry e, float distance)
        {
            if (e == null || !IsDistance(distance)) return false;
            foreach (var a in e.Attacks)
            {
                if (!a.RangedKind || a.Trivial) continue;
                // An attack the companion is already inside of cannot fire, so it does not count
                // as live.
                if (a.DenyInside > 0f && distance < a.DenyInside) continue;
                // AiRange is preferred when positive, else Range; the reach is inclusive.
                if (distance <= (a.AiRange > 0f ? a.AiRange : a.Range)) return true;
            }
            return false;
        }

        /// <summary>
        /// Zero is a valid distance; NaN, infinities and negatives are not.
        /// </summary>
        private static bool IsDistance(float d) { return !float.IsNaN(d) && !float.IsInfinity(d) && d >= 0f; }

        public static bool Holds(PlaybookEntry e) => e != null && e.Band == PlaybookBand.Hold;
        public static bool WantsFlank(PlaybookEntry e) => e != null && e.Band == PlaybookBand.Flank;

        /// <summary>Whether a keeper keeps off rather than closing in to melee; a keeper with a ranged reply ready
        /// does not.</summary>
        public static bool DeclinesMelee(PlaybookEntry e, bool rangedReady)
            => e != null && e.Band == PlaybookBand.NeverMelee && !rangedReady;

        /// <summary>
        /// The punish budget of one cadence window: how many swings the companion lands on an exposed target,
        /// per weapon, at least one. 0 when no cadence is known.
        /// </summary>
        public static int PunishCap(PlaybookEntry e, PlaybookWeapon weapon)
        {
            // !(x > 0f) also catches a NaN cadence.
            if (e == null || !(e.CadenceSeconds > 0f)) return 0;
            // The weapon's enum value indexes PunishSwings, and a zero or negative count is
            // floored to 1.
            return Math.Max(1, e.PunishSwings[(int)weapon]);
        }

        public static bool WantsResist(PlaybookEntry e, PlaybookConsumableKind kind)
            => e != null && e.HasConsumable(kind, PlaybookNeed.Required);

        /// <summary>
        /// The windup a creature's attacks are telegraphed with: the playbook's shortest close windup where it has
        /// one, else the captured shortest windup; 0 = nothing known.
        /// </summary>
        public static float MeasuredWindup(string prefab)
        {
            string name = Normalize(prefab);
            if (name.Length == 0) return 0f;

            var entry = Find(name);
            if (entry != null)
            {
                // The playbook's close windup wins over the captured one only when it is positive.
                float pb = CombatPlaybookBuilder.ShortestCloseWindup(entry);
                if (pb > 0f) return pb;
            }

            return AttackTimings.Source.ShortestWindup(name);
        }

        /// <summary>The captured windup of one attack, for the decider that has seen the swing start and needs its
        /// window rather than the creature's fastest one. 0 = nothing measured, and the caller keeps its own read.</summary>
        public static float MeasuredWindupOf(string prefab, string item, bool secondary = false)
        {
            AttackTiming t;
            // A null item is looked up as an empty name, and an invalid timing reads as 0.
            return AttackTimings.Source.TryGet(Normalize(prefab), item ?? "", secondary, out t) && t.Valid ? t.WindupToHit : 0f;
        }

        /// <summary>The captured span from one swing's hit to its end - its recovery: the time the attacker stays
        /// committed after the part that hurts is already out. 0 = nothing measured, and the caller falls back to
        /// its own decay read.</summary>
        public static float MeasuredRecoveryOf(string prefab, string item, bool secondary = false)
        {
            AttackTiming t;
            return AttackTimings.Source.TryGet(Normalize(prefab), item ?? "", secondary, out t) && t.Valid && t.HasRecovery ? t.HitToEnd : 0f;
        }

        /// <summary>The captured whole of one swing - windup to its end. 0 = nothing measured.</summary>
        public static float MeasuredDurationOf(string prefab, string item, bool secondary = false)
        {
            AttackTiming t;
            return AttackTimings.Source.TryGet(Normalize(prefab), item ?? "", secondary, out t) && t.Valid && t.HasDuration ? t.Duration : 0f;
        }

        /// <summary>
        /// How much of a measured swing's recovery is still open. 0 = unknown or over - the caller's own decay read
        /// then decides.
        /// </summary>
        public static float MeasuredRecoveryLeft(string prefab, string item, bool secondary, float sinceHit)
        {
            float recovery = MeasuredRecoveryOf(prefab, item, secondary);
            if (!(recovery > 0f) || float.IsNaN(sinceHit) || float.IsInfinity(sinceHit)) return 0f;
            // A negative sinceHit counts as 0, giving the full recovery. The result is never
            // negative.
            return Math.Max(0f, recovery - Math.Max(0f, sinceHit));
        }

        public static ThreatRole RoleOf(PlaybookEntry e)
        {
            if (e == null) return ThreatRole.Normal;
            // The boss flag outranks any pack rank.
            if (e.Has(PlaybookFlags.Boss)) return ThreatRole.Boss;
            switch (e.PackRank)
            {
                case 5: return ThreatRole.Shaman;
                case 3:
                case 4: return ThreatRole.Archer;
                case 2: return ThreatRole.Brute;
                default: return ThreatRole.Normal;
            }
        }

        /// <summary>The resistance potion a biome earns, or empty when it earns none.</summary>
        public static string ResistEffectForBiome(string biome)
        {
            // Unrecognised biome text returns early, before any cache work.
            if (!TryBiome(biome, out var b)) return "";

            // Biome effects are dropped together with the entries when the timing version changes.
            Sync();
            if (biomeEffects == null) biomeEffects = ComputeBiomeEffects(AtlasData.Catalog);
            return biomeEffects[(int)b];
        }

        public static bool TryBiome(string text, out AtlasBiome biome)
        {
            biome = AtlasBiome.Meadows;
            if (string.IsNullOrEmpty(text)) return false;
            // Spaces and underscores are stripped and case ignored, so "Black_Forest" and "black
            // forest" both match.
            switch (text.Replace(" ", "").Replace("_", "").ToLowerInvariant())
            {
                case "meadows":    biome = AtlasBiome.Meadows; return true;
                case "blackforest":biome = AtlasBiome.BlackForest; return true;
                case "swamp":      biome = AtlasBiome.Swamp; return true;
                case "mountain":
                case "mountains":  biome = AtlasBiome.Mountain; return true;
                case "plains":     biome = AtlasBiome.Plains; return true;
                case "mistlands":  biome = AtlasBiome.Mistlands; return true;
                case "ashlands":   biome = AtlasBiome.AshLands; return true;
                case "deepnorth":  biome = AtlasBiome.DeepNorth; return true;
                case "ocean":      biome = AtlasBiome.Ocean; return true;
            }
            return false;
        }

        /// <summary>Public for tests: the derivation needs no timing table, only the catalog.</summary>
        public static string[] ComputeBiomeEffects(AtlasCatalog catalog)
        {
            // There are nine slots indexed by the biome enum value. Each starts as "" so that no
            // resist reads as empty, not null.
            string[] effects = new string[9];
            for (int i = 0; i < effects.Length; i++) effects[i] = "";

            // Cold first. A freezing biome needs the frost resist, and that comes from the biome record rather than
            // from the creatures that stand there.
            foreach (var b in catalog.Biomes)
                if (b.Freezing) effects[(int)b.Biome] = "Potion_frostresist";

            // Then what the playbooks actually Require. A biome Requires an effect when a non-boss creature spawning
            // there Requires it. Cold wins where both apply.
            foreach (var c in catalog.Creatures)
            {
                if (c.Boss) continue;
                PlaybookEntry entry = null;
                foreach (AtlasBiome b in Enum.GetValues(typeof(AtlasBiome)))
                {
                    // A filled slot, whether cold or an earlier poison find, is skipped. This is
                    // how cold wins and the first fill sticks.
                    if (effects[(int)b].Length > 0) continue;
                    if (!CombatPlaybookBuilder.Contains(c.Biomes, b)) continue;
                    // The entry is built lazily, at most once per creature, and only when an open
                    // biome lists it.
                    entry = entry ?? CombatPlaybookBuilder.Build(catalog, c);
                    if (entry.HasConsumable(PlaybookConsumableKind.PoisonResist, PlaybookNeed.Required))
                        effects[(int)b] = "Potion_poisonresist";
                }
            }
            return effects;
        }

        private static readonly Dictionary<string, PlaybookEntry> Entries = new Dictionary<string, PlaybookEntry>(StringComparer.Ordinal);
        private static readonly HashSet<string> Unknown = new HashSet<string>(StringComparer.Ordinal);
        private static int builtForTimings = -1;
    }
}
