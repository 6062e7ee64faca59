using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One row of the player's own output against a creature: what one swing of a power
    /// (or one finisher) of a held weapon does, and what it costs per swing. The spread across
    /// primary / secondary / finisher is the comparison surface for a weapon.
    /// </summary>
    public sealed class AtlasOffenseRow
    {
        public bool Secondary;
        public bool Finisher;
        /// <summary>Stamina one swing of this power costs.</summary>
        public float StaminaPerSwing;
        /// <summary>One hit's damage after the creature's defense: the bottom of its random range, the mean, the top.</summary>
        public float DamageMin;
        public float DamageMean;
        public float DamageMax;
        /// <summary>Hits to reduce this creature to 0 (<see cref="AtlasFormulas.HitsToKill"/>).
        /// <see cref="HitsToKillWorst"/> at the bottom of the damage range, "staggered" with the 2.0 stagger factor.</summary>
        public float HitsToKillMean;
        public float HitsToKillWorst;
        public float HitsToKillStaggered;
        /// <summary>A mean hit with the weapon's backstab multiplier (<see cref="AtlasItem.BackstabBonus"/>).</summary>
        public float BackstabDamage;
        /// <summary>Stamina to kill at the mean roll (hits to kill × stamina per swing); <c>Infinity</c> when the weapon deals nothing.</summary>
        public float StaminaToKill;
        /// <summary>Damage of one mean hit after the creature's defense ÷ the hit's raw total.</summary>
        public float Effectiveness;
        public string Label = "";
    }

    /// <summary>
    /// One threat the chosen defenses (or the lack of them) meet: a creature attack, the same hit
    /// against three postures — unblocked, guard block, timed block — and the survivability
    /// numbers: hits to die, guard stamina, guard break, and whether a guard is affordable.
    /// </summary>
    public sealed class AtlasThreat
    {
        public AtlasMobAttack Source;
        /// <summary>The attack's scaled packet (attack multiplier × mean skill factor × level factor).</summary>
        public AtlasDamage Packet;
        public float RawMin;
        public float RawMean;
        public float RawMax;

        public AtlasHitResult Unblocked;
        public AtlasHitResult Blocked;
        /// <summary>The hit against a timed block (perfect block).</summary>
        public AtlasHitResult Parried;
        public bool GuardAvailable;
        public bool ParryAvailable;
        /// <summary>The hit at the top of its random range, unblocked.</summary>
        public float UnblockedMax;

        public float HitsToDieUnblocked;
        public float HitsToDieBlocked;
        public float HitsToDieParried;
        /// <summary>Guarded hits it takes to fill the player's stagger threshold; <c>Infinity</c> when the threshold is off.</summary>
        public float GuardHitsToBreak;
        /// <summary>Stamina one guarded hit costs (<see cref="AtlasHitResult.StaminaCost"/>).</summary>
        public float BlockStamina;
        public float ParryStamina;
        /// <summary>Stamina a dodge roll costs; set by the matchup.</summary>
        public float RollStamina;
        /// <summary>Seconds between this creature's attacks.</summary>
        public float Interval;
        /// <summary>Maximum number of such hits per minute (60 ÷ <see cref="Interval"/>).</summary>
        public float HitsPerMinuteCap;

        /// <summary>The block test: the blocked hit stays routine, the guard stays affordable, and the block bar holds.</summary>
        public bool BlockSafe;
        /// <summary>A timed block handles this hit and beats the plain block (or the plain block is not safe).</summary>
        public bool ParryWorth;
        /// <summary>Neither guard handles this hit and the unblocked hit is more than routine.</summary>
        public bool RollNeeded;
        public bool LethalUnblocked;
        public string Notes = "";
    }

    /// <summary>
    /// The full result of one matchup: the creature and level, the player's defensive figures,
    /// the offense rows, every threat, the worst one, and the combined stamina budget.
    /// </summary>
    public sealed class AtlasMatchupReport
    {
        public AtlasCreature Creature;
        public int Level;
        public float CreatureMaxHealth;
        public float MaxHealth;
        public float MaxStamina;
        public float BodyArmor;
        public float MovementModifier;
        public float BlockPower;
        public float ParryPower;
        public bool HasShield;
        public float DodgeStamina;
        public AtlasDefense Defense;
        public AtlasDamageKind BestKind;
        public float BestKindMultiplier;
        public AtlasThreat Worst;
        public float SwingPlusGuardStamina;
        public readonly List<AtlasOffenseRow> Offense = new List<AtlasOffenseRow>();
        public readonly List<AtlasThreat> Threats = new List<AtlasThreat>();
        public readonly List<string> Unresolved = new List<string>();
    }

    /// <summary>
    /// Answers "can I survive this fight?" from the loadout's defense amounts and the clean item
    /// values: damage against the creature's level curves, post-armour and post-resistance hits,
    /// hits to die, the block/parry figures and the dodge cost. Static; values handed in.
    /// </summary>
    public static class AtlasMatchup
    {
        /// <summary>One hit worth at least this share of the player's maximum health counts as routine pressure.</summary>
        public const float RoutineHitShare = 0.2f;
        /// <summary>A routine hit's guard cost must stay within this share of the maximum stamina.</summary>
        public const float GuardStaminaShare = 0.35f;
        /// <summary>A timed block must beat a safe plain block by at least this share of the player's maximum health to be recommended.</summary>
        public const float ParryGainShare = 0.05f;
        /// <summary>Weapons reported unless the caller asks otherwise.</summary>
        public const int DefaultRankCount = 8;

        /// <summary>
        /// The attacks a creature's own item list deals, one per attack power of each
        /// weapon. Unresolved prefabs are skipped (recorded in <paramref name="unresolved"/>);
        /// a weapon appearing more than once expands once.
        /// </summary>
        public static List<AtlasMobAttack> MobAttacks(AtlasCatalog catalog, AtlasCreature creature, List<string> unresolved = null)
        {
            var attacks = new List<AtlasMobAttack>();
            // Keys pair the prefab with "/p" or "/s", so a weapon's two powers never collide. A
            // weapon listed twice, say in two spawn groups, keeps only its first entry's slot and
            // group.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var entry in creature.Items)
            {
                var item = catalog.Item(entry.Item);
                if (item == null)
                {
                    // The unresolved list is optional; Threats passes none.
                    unresolved?.Add(entry.Item);
                    continue;
                }

                // Armour and other non-weapons in the list add no attack and are not recorded as
                // unresolved.
                if (!item.IsWeapon)
                {
                    continue;
                }

                if (item.Primary != null && seen.Add(item.Prefab + "/p"))
                {
                    attacks.Add(new AtlasMobAttack(creature, item, item.Primary, false, entry.Slot, entry.Group));
                }

                if (item.Secondary != null && seen.Add(item.Prefab + "/s"))
                {
                    attacks.Add(new AtlasMobAttack(creature, item, item.Secondary, true, entry.Slot, entry.Group));
                }
            }

            return attacks;
        }

        /// <summary>How much of each damage kind a creature is left with after its own resistances.</summary>
        public static float KindMultiplier(AtlasCreature creature, AtlasDamageKind kind) => AtlasFormulas.ModifierMultiplier(creature.Resist.Get(kind));

        /// <summary>Which of the hit kinds a creature is most exposed to, and the multiplier it leaves on it.</summary>
        public static AtlasDamageKind BestKindAgainst(AtlasCreature creature, out float multiplier)
        {
            var best = AtlasDamageKind.Slash;
            // The search starts at -1 so even a kind left at multiplier 0 can win. The strict ">"
            // keeps the earlier kind in HitKinds order on a tie.
            multiplier = -1f;
            foreach (var kind in HitKinds)
            {
                var m = KindMultiplier(creature, kind);
                if (m > multiplier)
                {
                    multiplier = m;
                    best = kind;
                }
            }

            return best;
        }

        /// <summary>
        /// The player's defensive amounts from a loadout: the four worn pieces' armour and
        /// resistances, the block power of the shield (or the weapon when there is none), the
        /// loadout's health, stagger and stamina figures, and the summed movement modifier of
        /// everything worn and held.
        /// </summary>
        public static AtlasDefense Defense(AtlasCatalog catalog, AtlasLoadout loadout, out float movementModifier, out AtlasItem blocker)
        {
            // The add-on's own creature entry is tried before "Player". When neither resolves, the
            // merge starts from the default AtlasResist.
            var player = catalog.Creature("Altarex_LivingCompanion_v1") ?? catalog.Creature("Player");
            var resist = player != null ? player.Resist : default;
            float armor = 0f;
            movementModifier = 0f;
            var worn = new[] { loadout.Chest, loadout.Legs, loadout.Helmet, loadout.Shoulder };
            // Unknown or empty slots are skipped. Resistances merge in this fixed chest, legs,
            // helmet, shoulder order.
            foreach (var prefab in worn)
            {
                var piece = catalog.Item(prefab);
                if (piece == null)
                {
                    continue;
                }

                armor += AtlasFormulas.ArmorValue(piece, loadout.ArmourQuality, loadout.WorldLevel);
                resist = AtlasFormulas.MergeResist(resist, piece.Mods);
                movementModifier += piece.MovementModifier;
            }

            var weapon = catalog.Item(loadout.Weapon);
            var shield = catalog.Item(loadout.Shield);
            // Held items add their movement modifier like the worn pieces.
            if (weapon != null)
            {
                movementModifier += weapon.MovementModifier;
            }

            if (shield != null)
            {
                movementModifier += shield.MovementModifier;
            }

            // The shield blocks when present, else the weapon, and the block quality follows
            // whichever blocks. With neither, block power is 0, so no guard is available.
            blocker = shield ?? weapon;
            int blockQuality = shield != null ? loadout.ShieldQuality : loadout.WeaponQuality;
            return new AtlasDefense
            {
                BodyArmor = armor,
                Resist = resist,
                MaxHealth = loadout.MaxHealth,
                StaggerFactor = loadout.StaggerFactor,
                BlockPower = blocker != null ? AtlasFormulas.BlockPower(blocker, blockQuality, loadout.BlockingSkill) : 0f,
                TimedBlockBonus = blocker != null ? blocker.ParryBonus : 0f,
                BlockerMods = blocker != null && blocker.Mods.Length > 0 ? blocker.Mods : null,
                BlockStaminaDrain = loadout.BlockStaminaDrain,
                PerfectBlockStaminaDrain = loadout.PerfectBlockStaminaDrain,
                EquipBlockStaminaModifier = loadout.EquipBlockStaminaModifier,
                Stamina = loadout.MaxStamina
            };
        }

        /// <summary>
        /// One attack against the chosen defenses: the scaled packet (the attack's multiplier, the
        /// skill factor range, the creature's level), resolved unblocked, blocked and parried,
        /// with hits-to-die, guard-break distance, the dodge cost, and the survivability flags.
        /// </summary>
        public static AtlasThreat EvaluateThreat(
            AtlasMobAttack source, int level, in AtlasDefense defense, float maxStamina, float dodgeStamina,
            int playersNearby = 1, int worldLevel = 0)
        {
            var result = new AtlasThreat { Source = source };
            // A creature's weapon is always read at quality 1.
            var rawPacket = AtlasFormulas.WeaponDamage(source.Item, 1, worldLevel);
            float levelFactor = AtlasFormulas.LevelDamageFactor(level);
            // The reported packet uses the mean skill factor. RawMin and RawMax repeat the same
            // scaling with the bottom and top factors.
            var packet = rawPacket.Scale(source.Attack.DamageMultiplier * AtlasFormulas.MonsterSkillFactorMean * levelFactor);
            result.Packet = packet;
            result.RawMin = rawPacket.Scale(source.Attack.DamageMultiplier * AtlasFormulas.MonsterSkillFactorMin * levelFactor).ToCharacters;
            result.RawMean = packet.ToCharacters;
            result.RawMax = rawPacket.Scale(source.Attack.DamageMultiplier * AtlasFormulas.MonsterSkillFactorMax * levelFactor).ToCharacters;
            float playerScale = AtlasFormulas.DifficultyDamageScalePlayer(playersNearby);
            float staggerSelf = 1f;
            // 0 at world level 0 and 85 more per world level, e.g. 170 at world level 2.
            float equipMods = worldLevel > 0 ? worldLevel * 85f : 0f;
            result.GuardAvailable = defense.BlockPower > 0f;
            // The same test as ParryPower in Evaluate: a blocker with a timed-block bonus above 1.
            result.ParryAvailable = defense.BlockPower > 0f && defense.TimedBlockBonus > 1f;
            result.Unblocked = AtlasFormulas.ResolveHit(in packet, staggerSelf, in defense, AtlasGuard.None, playerScale, 1f, equipMods);
            result.Blocked = AtlasFormulas.ResolveHit(in packet, staggerSelf, in defense, AtlasGuard.Block, playerScale, 1f, equipMods);
            result.Parried = AtlasFormulas.ResolveHit(in packet, staggerSelf, in defense, AtlasGuard.Parry, playerScale, 1f, equipMods);
            var packetMax = rawPacket.Scale(source.Attack.DamageMultiplier * AtlasFormulas.MonsterSkillFactorMax * levelFactor);
            result.UnblockedMax = AtlasFormulas.ResolveHit(in packetMax, staggerSelf, in defense, AtlasGuard.None, playerScale, 1f, equipMods).Final;

            float playerHealth = defense.MaxHealth;
            result.HitsToDieUnblocked = AtlasFormulas.HitsToKill(playerHealth, result.Unblocked.Final);
            result.HitsToDieBlocked = AtlasFormulas.HitsToKill(playerHealth, result.Blocked.Final);
            result.HitsToDieParried = AtlasFormulas.HitsToKill(playerHealth, result.Parried.Final);
            result.RollStamina = dodgeStamina;
            result.Interval = source.Item.AiInterval;
            // A non-positive interval gives an unlimited cap instead of dividing by zero. An
            // interval of 2.5 s gives 24 hits per minute.
            result.HitsPerMinuteCap = source.Item.AiInterval > 0f ? 60f / source.Item.AiInterval : float.PositiveInfinity;

            result.BlockStamina = result.Blocked.StaminaCost;
            result.ParryStamina = result.Parried.StaminaCost;
            // A non-finite or non-positive stagger factor turns the threshold off (NaN), which
            // makes guard break distance infinite.
            float staggerThreshold = AtlasFormulas.IsFinite(defense.StaggerFactor) && defense.StaggerFactor > 0f
                ? AtlasFormulas.StaggerThreshold(defense.MaxHealth, defense.StaggerFactor) : float.NaN;
            // Both the guard stagger and the hit's own stagger of the blocked hit fill the
            // threshold.
            float guardStagger = result.Blocked.GuardStagger + result.Blocked.HitStagger;
            result.GuardHitsToBreak = AtlasFormulas.IsFinite(staggerThreshold) ? AtlasFormulas.HitsToFill(staggerThreshold, guardStagger) : float.PositiveInfinity;

            // Lethal means one mean unblocked hit reaches maximum health; the top of the range is
            // in UnblockedMax.
            result.LethalUnblocked = result.Unblocked.Final >= playerHealth;
            float routine = AtlasMatchup.RoutineHitShare * playerHealth;
            // The resolved posture is checked, not the requested one, so a hit that ResolveHit
            // hands back under another guard fails the block test even when block power exists.
            bool blockExists = result.GuardAvailable && result.Blocked.Guard == AtlasGuard.Block;
            // With 120 maximum stamina, one guarded hit may cost at most 42.
            bool blockAffordable = result.BlockStamina <= AtlasMatchup.GuardStaminaShare * maxStamina;
            // The bar holds when at least 3 guarded hits fit before a break, or when breaking is
            // off.
            bool blockKeepsBar = float.IsPositiveInfinity(result.GuardHitsToBreak) || result.GuardHitsToBreak >= 3f;
            // With 150 maximum health, routine is 30, so a blocked hit must resolve to 30 or less.
            result.BlockSafe = blockExists && result.Blocked.Final <= routine && blockAffordable && blockKeepsBar;
            bool parryExists = result.ParryAvailable && result.Parried.Guard == AtlasGuard.Parry;
            bool parrySafe = parryExists && result.Parried.Final <= routine;
            // A timed block is recommended when it is safe and either the plain block is not safe
            // or it saves at least 5% of maximum health per hit. With 200 health, the parry must
            // land at least 10 lower than the block.
            result.ParryWorth = parrySafe && (!result.BlockSafe || result.Blocked.Final - result.Parried.Final >= AtlasMatchup.ParryGainShare * playerHealth);
            // A hit at or below routine never asks for a roll, even with no guard at all.
            result.RollNeeded = !result.BlockSafe && !result.ParryWorth && result.Unblocked.Final > routine;
            if (source.Attack.Type == AtlasAttackType.Area || source.Attack.Type == AtlasAttackType.Projectile
                || source.Attack.Type == AtlasAttackType.TriggerProjectile)
            {
                result.Notes = "blockable/dodgeable flags are prefab values (not in the dump); the guard figures assume the hit is blockable";
            }
            // This runs after the projectile note and overwrites it, so a damage-less area or
            // projectile attack reports only this note.
            if (result.RawMean <= 0f)
            {
                result.Notes = "no damage of its own (summon / utility)";
            }

            return result;
        }

        /// <summary>
        /// The threats of a named creature at a level against a chosen defense: every attack of
        /// every weapon the creature carries. An empty list when the prefab is unknown.
        /// </summary>
        public static List<AtlasThreat> Threats(
            AtlasCatalog catalog, string creaturePrefab, int level, in AtlasDefense defense, float maxStamina, float dodgeStamina,
            int playersNearby = 1, int worldLevel = 0)
        {
            var results = new List<AtlasThreat>();
            var creature = catalog.Creature(creaturePrefab);
            if (creature == null)
            {
                return results;
            }

            foreach (var source in MobAttacks(catalog, creature))
            {
                // Levels below 1 count as 1.
                results.Add(EvaluateThreat(source, Math.Max(1, level), in defense, maxStamina, dodgeStamina, playersNearby, worldLevel));
            }

            return results;
        }

        /// <summary>The offense rows of the loadout's weapon against the creature: per attack power (and finisher, for chained powers), per-swing stamina, damage, hits to kill and stamina to kill.</summary>
        public static void EvaluateOffense(AtlasCatalog catalog, AtlasLoadout loadout, AtlasCreature creature, int level, AtlasMatchupReport report)
        {
            var weapon = catalog.Item(loadout.Weapon);
            if (weapon == null)
            {
                return;
            }

            float maxHealth = AtlasFormulas.MaxHealthAtLevel(creature.Health, level, loadout.WorldLevel);
            AtlasFormulas.PlayerDamageSkillRange(loadout.WeaponSkill, out float randomMin, out float randomMax, out float randomMean);
            var damage = AtlasFormulas.WeaponDamage(weapon, loadout.WeaponQuality, loadout.WorldLevel);
            // The creature has no block power, only its resistances, plus 100 body armour per
            // world level (0 at world level 0).
            var defense = new AtlasDefense { Resist = creature.Resist, BodyArmor = loadout.WorldLevel * 100f };
            float playerScale = AtlasFormulas.DifficultyDamageScaleEnemy(loadout.PlayersNearby);
            for (int power = 0; power < 2; power++)
            {
                var attack = power == 0 ? weapon.Primary : weapon.Secondary;
                if (attack == null)
                {
                    continue;
                }

                // Finisher rows exist only for powers with more than one chain level.
                bool weaponHasChain = attack.ChainLevels > 1;
                for (int finisher = 0; finisher < 2; finisher++)
                {
                    bool isFinisher = finisher == 1;
                    if (isFinisher && !weaponHasChain)
                    {
                        continue;
                    }

                    var row = new AtlasOffenseRow
                    {
                        Secondary = power == 1,
                        Finisher = isFinisher,
                        Label = weapon.Prefab + (power == 0 ? "/primary" : "/secondary") + (isFinisher ? " finisher" : ""),
                        StaminaPerSwing = AtlasFormulas.AttackStamina(attack.Stamina, loadout.WeaponSkill, loadout.EquipAttackStaminaModifier, 1f)
                    };
                    var hit = AtlasFormulas.OutgoingHit(in damage, attack.DamageMultiplier, randomMin, 1, isFinisher);
                    var hitMax = AtlasFormulas.OutgoingHit(in damage, attack.DamageMultiplier, randomMax, 1, isFinisher);
                    var hitMean = AtlasFormulas.OutgoingHit(in damage, attack.DamageMultiplier, randomMean, 1, isFinisher);
                    row.DamageMin = AtlasFormulas.ResolveHit(in hit, 1f, in defense, AtlasGuard.None, 1f, playerScale, 0f).Final;
                    row.DamageMean = AtlasFormulas.ResolveHit(in hitMean, 1f, in defense, AtlasGuard.None, 1f, playerScale, 0f).Final;
                    row.DamageMax = AtlasFormulas.ResolveHit(in hitMax, 1f, in defense, AtlasGuard.None, 1f, playerScale, 0f).Final;
                    row.HitsToKillMean = AtlasFormulas.HitsToKill(maxHealth, row.DamageMean);
                    row.HitsToKillWorst = AtlasFormulas.HitsToKill(maxHealth, row.DamageMin);
                    // The stagger factor 2 goes in the same argument slot the backstab multiplier
                    // uses on the next line.
                    row.HitsToKillStaggered = AtlasFormulas.HitsToKill(maxHealth, AtlasFormulas.ResolveHit(in hitMean, 1f, in defense, AtlasGuard.None, 2f, playerScale, 0f).Final);
                    // A backstab bonus below 1, including an unset 0, is raised to 1 so it never
                    // shrinks the hit.
                    row.BackstabDamage = AtlasFormulas.ResolveHit(in hitMean, 1f, in defense, AtlasGuard.None, System.Math.Max(1f, weapon.BackstabBonus), playerScale, 0f).Final;
                    // An infinite hit count is kept as is rather than multiplied, because Infinity
                    // × 0 is NaN when a swing costs no stamina.
                    row.StaminaToKill = float.IsPositiveInfinity(row.HitsToKillMean) ? float.PositiveInfinity : row.HitsToKillMean * row.StaminaPerSwing;
                    float packetTotal = hitMean.Total;
                    // Both scale arguments are 1, so difficulty scaling is left out of the ratio.
                    // The divisor is the full Total, Chop and Pickaxe included. Raw 50 resolving
                    // to 30 gives 0.6; a zero total gives 0, not NaN.
                    row.Effectiveness = packetTotal > 0f ? AtlasFormulas.ResolveHit(in hitMean, 1f, in defense, AtlasGuard.None, 1f, 1f, 0f).Final / packetTotal : 0f;
                    report.Offense.Add(row);
                }
            }
        }

        /// <summary>
        /// The whole matchup report: the player's offense rows against the creature at the level,
        /// every creature attack resolved unblocked / blocked / parried under the loadout's
        /// defensive amounts, the worst unblocked hit picked out, and the combined budget: one
        /// primary swing plus the guard the worst hit needs.
        /// </summary>
        public static AtlasMatchupReport Evaluate(AtlasCatalog catalog, AtlasLoadout loadout, string creaturePrefab, int level)
        {
            var creature = catalog.Creature(creaturePrefab);
            if (creature == null)
            {
                // An unknown creature throws here, whereas Threats returns an empty list.
                throw new ArgumentException($"unknown creature {creaturePrefab}", nameof(creaturePrefab));
            }

            // Clamped before any use, so the report, health and every threat see the same level.
            if (level < 1)
            {
                level = 1;
            }

            var report = new AtlasMatchupReport { Creature = creature, Level = level };
            report.CreatureMaxHealth = AtlasFormulas.MaxHealthAtLevel(creature.Health, level, loadout.WorldLevel);
            var defense = Defense(catalog, loadout, out float movementModifier, out var blocker);
            report.Defense = defense;
            report.MaxHealth = loadout.MaxHealth;
            report.MaxStamina = loadout.MaxStamina;
            report.BodyArmor = defense.BodyArmor;
            report.MovementModifier = movementModifier;
            // Set from the shield slot alone, not from which item ended up blocking.
            report.HasShield = catalog.Item(loadout.Shield) != null;
            report.BlockPower = defense.BlockPower;
            // Block power 40 with a parry bonus of 1.5 gives 60; 0 when the blocker cannot parry.
            report.ParryPower = blocker != null && blocker.ParryBonus > 1f ? defense.BlockPower * blocker.ParryBonus : 0f;
            report.DodgeStamina = AtlasFormulas.DodgeStamina(loadout.DodgeStaminaUsage, loadout.DodgeSkill, movementModifier, loadout.EquipDodgeStaminaModifier, 1f);

            report.BestKind = BestKindAgainst(creature, out float bestMultiplier);
            report.BestKindMultiplier = bestMultiplier;

            EvaluateOffense(catalog, loadout, creature, level, report);

            foreach (var attack in MobAttacks(catalog, creature, report.Unresolved))
            {
                var threat = EvaluateThreat(attack, level, in defense, loadout.MaxStamina, report.DodgeStamina, loadout.PlayersNearby, loadout.WorldLevel);
                report.Threats.Add(threat);
                // The worst is the largest mean unblocked hit; the first of equal hits stays. It
                // stays null when the creature has no resolvable weapon attack.
                if (report.Worst == null || threat.Unblocked.Final > report.Worst.Unblocked.Final)
                {
                    report.Worst = threat;
                }
            }

            // The budget: the weapon's primary per swing (the first non-finisher primary row)
            // plus the guard the worst hit asks for (a parry when it is worth it, else a safe
            // block) or a roll when neither applies.
            float cheapSwing = 0f;
            // Rows are added primary, primary finisher, then secondary, so the first plain row is
            // the primary swing. It stays 0 when the loadout's weapon is unknown.
            foreach (var row in report.Offense)
            {
                if (!row.Secondary && !row.Finisher)
                {
                    cheapSwing = row.StaminaPerSwing;
                    break;
                }
            }

            // The dodge cost is the fallback, also used when there is no worst threat. A
            // worthwhile parry wins over a safe block.
            float guardCost = report.DodgeStamina;
            if (report.Worst != null)
            {
                if (report.Worst.ParryWorth)
                {
                    guardCost = report.Worst.ParryStamina;
                }
                else if (report.Worst.BlockSafe)
                {
                    guardCost = report.Worst.BlockStamina;
                }
            }

            // A 12-stamina swing plus a 20-stamina block gives 32.
            report.SwingPlusGuardStamina = cheapSwing + guardCost;
            return report;
        }

        /// <summary>
        /// Every obtainable weapon in the catalog with a damaging primary swing and no ammo,
        /// ranked against one creature at a level, quality and weapon skill: fastest to kill
        /// first, then the stamina spent per kill. Cheat weapons are left out.
        /// </summary>
        public static List<AtlasOffenseRow> RankWeapons(AtlasCatalog catalog, AtlasCreature creature, int level, int quality, float weaponSkill, int maxTier = 99, int count = DefaultRankCount)
        {
            var rows = new List<AtlasOffenseRow>();
            foreach (var candidate in catalog.Weapons)
            {
                // Candidates need a damaging primary, no ammo and a tier within maxTier. Prefabs
                // containing "Cheat" are dropped.
                if (candidate.Obtain == AtlasObtain.None || candidate.Primary == null || candidate.Damage.Total <= 0f
                    || candidate.AmmoType.Length > 0 || candidate.Tier > maxTier || candidate.Prefab.IndexOf("Cheat", StringComparison.Ordinal) >= 0)
                {
                    continue;
                }

                // Quality is clamped to 1 through the weapon's own maximum (at least 1): asking 4
                // of a weapon capped at 3 uses 3. Every other loadout field keeps its default.
                var options = new AtlasLoadout
                {
                    Weapon = candidate.Prefab,
                    WeaponQuality = Math.Min(Math.Max(1, quality), Math.Max(1, candidate.MaxQuality)),
                    WeaponSkill = weaponSkill
                };
                // A throwaway report per candidate; only its plain primary row is kept.
                var single = new AtlasMatchupReport { Creature = creature, Level = level };
                EvaluateOffense(catalog, options, creature, level, single);
                foreach (var row in single.Offense)
                {
                    if (!row.Secondary && !row.Finisher)
                    {
                        rows.Add(row);
                        break;
                    }
                }
            }

            // Fewest mean hits first, then least stamina to kill; infinite values sort last.
            // List.Sort is not stable, so rows equal on both keys keep no set order.
            rows.Sort((a, b) =>
            {
                int byKills = a.HitsToKillMean.CompareTo(b.HitsToKillMean);
                return byKills != 0 ? byKills : a.StaminaToKill.CompareTo(b.StaminaToKill);
            });
            // Count must not be negative: a negative count passes this test and RemoveRange
            // throws. A count of 0 empties the list.
            if (rows.Count > count)
            {
                rows.RemoveRange(count, rows.Count - count);
            }

            return rows;
        }

        /// <summary>
        /// The order sets BestKindAgainst's tie-break. Chop and Pickaxe are left out.
        /// </summary>
        private static readonly AtlasDamageKind[] HitKinds =
        {
            AtlasDamageKind.Blunt, AtlasDamageKind.Slash, AtlasDamageKind.Pierce, AtlasDamageKind.Fire,
            AtlasDamageKind.Frost, AtlasDamageKind.Lightning, AtlasDamageKind.Poison, AtlasDamageKind.Spirit
        };
    }
}
