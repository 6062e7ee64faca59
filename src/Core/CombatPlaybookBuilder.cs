/*
 * Turns one catalogued creature into a combat playbook entry for a companion, judging every attack
 * against a reference loadout picked by the creature's tier. Build evaluates each animated attack
 * twice through AtlasMatchup, sorts it into a shape by type, numbers and keyword tokens, then
 * picks a defence and roll direction from that shape. Summarise then folds the attacks into
 * creature-wide flags, a fighting band, a pack rank, damage-kind weaknesses, resist consumables
 * and a punish window. The overlay runs after the summary, and Finish runs last so stagger
 * immunity reaches every attack. Headline and Repunish recompute the worst attack and the capped
 * punish swings on an existing entry.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Altarex.Valheim.LivingCompanion.Core
{
    public static class CombatPlaybookBuilder
    {
        /// <summary>
        /// Drops every character from a '&lt;' up to the next '&gt;', then trims:
        /// "&lt;b&gt;Troll&lt;/b&gt; " gives "Troll". An unclosed '&lt;' drops the rest of the
        /// string, while a '&gt;' with no open '&lt;' is kept. Null or empty input gives "".
        /// </summary>
        public static string CleanName(string name)
        {
            if (string.IsNullOrEmpty(name)) { return ""; }
            StringBuilder sb = new StringBuilder(name.Length);
            bool inTag = false;
            foreach (char c in name)
            {
                if (c == '<') { inTag = true; continue; }
                if (c == '>' && inTag) { inTag = false; continue; }
                if (!inTag) { sb.Append(c); }
            }
            return sb.ToString().Trim();
        }

        public static PlaybookEntry Build(AtlasCatalog catalog, AtlasCreature creature)
        {
            // A name made only of tags cleans to "", so the prefab is used as the name instead.
            PlaybookEntry entry = new PlaybookEntry { Prefab = creature.Prefab, Name = CleanName(creature.Name), Creature = creature };
            if (entry.Name.Length == 0) { entry.Name = creature.Prefab; }
            // A negative tier means the catalog had none; tier 3 is assumed and TierDerived
            // records that it was not the creature's own.
            entry.TierDerived = creature.Tier >= 0;
            entry.Tier = creature.Tier >= 0 ? creature.Tier : 3;
            AtlasLoadout loadout = PlaybookReference.Loadout(catalog, entry.Tier);
            // The skill this returns feeds the dodge stamina cost below, so both the threat checks
            // and roll costs use the same reference character.
            AtlasDefense defense = AtlasMatchup.Defense(catalog, loadout, out float skill, out AtlasItem weapon);
            float stamina = AtlasFormulas.DodgeStamina(loadout.DodgeStaminaUsage, loadout.DodgeSkill, skill,
                loadout.EquipDodgeStaminaModifier);
            List<PlaybookAttack> attacks = new List<PlaybookAttack>(8);
            foreach (AtlasMobAttack m in AtlasMatchup.MobAttacks(catalog, creature))
            {
                // Attacks with no animation are left out of the playbook.
                if (string.IsNullOrEmpty(m.Attack.Animation)) { continue; }
                attacks.Add(DeriveAttack(creature, m, defense, loadout.MaxStamina, stamina));
            }
            entry.Attacks = attacks.ToArray();
            // Summarise reads Attacks, so the array has to be filled first; the overlay and Finish
            // come after so they see and can change the summarised entry.
            Summarise(catalog, entry, defense.MaxHealth);
            CombatPlaybookOverlay.Apply(entry);
            Finish(entry);
            return entry;
        }

        /// <summary>
        /// Copies the entry's StaggerImmune flag onto each attack; it has to run after anything
        /// that can still set or clear that flag.
        /// </summary>
        internal static void Finish(PlaybookEntry e)
        {
            bool halted = e.Has(PlaybookFlags.StaggerImmune);
            foreach (var a in e.Attacks) { a.StaggerImmuneTarget = halted; }
        }

        /// <summary>
        /// Joins projectile, animation and item prefab with spaces and lowercases them, so every
        /// keyword list below must be lowercase. A null part joins as empty text.
        /// </summary>
        private static string Tokens(AtlasMobAttack m) =>
            (m.Attack.Projectile + " " + m.Attack.Animation + " " + m.Item.Prefab).ToLowerInvariant();

        // Substring match, for words that are parts of larger words (meteor, breath...).
        private static bool Has(string tokens, params string[] words)
        {
            // Ordinal search on the lowercased tokens; the first word found anywhere returns true,
            // and an empty word list returns false.
            foreach (string w in words)
            {
                if (tokens.IndexOf(w, StringComparison.Ordinal) >= 0) { return true; }
            }
            return false;
        }

        // A short WORD rather than any substring: "ram" and "rush" sit inside longer words.
        private static bool HasWord(string tokens, string[] words)
        {
            // Splits the tokens into runs of letters only, so digits, underscores and spaces all
            // end a word: "ram_attack" yields "ram" and matches, while "tramp" does not.
            int start = -1;
            // The loop runs one past the end so the last run of letters is still compared.
            for (int i = 0; i <= tokens.Length; i++)
            {
                if (i < tokens.Length && char.IsLetter(tokens[i]))
                {
                    if (start < 0) { start = i; }
                    continue;
                }
                if (start >= 0)
                {
                    string token = tokens.Substring(start, i - start);
                    foreach (string w in words)
                    {
                        if (string.Equals(token, w, StringComparison.Ordinal)) { return true; }
                    }
                    start = -1;
                }
            }
            return false;
        }

        private static PlaybookAttack DeriveAttack(AtlasCreature c, AtlasMobAttack mob,
            AtlasDefense defense, float maxStamina, float dodge)
        {
            AtlasAttack a = mob.Attack;
            AtlasItem item = mob.Item;
            // The threat is evaluated twice with the same defence, passing 1 and then 3 as the
            // second argument, for the L1 and L3 hit figures. Every decision below uses only the
            // first result.
            AtlasThreat t1 = AtlasMatchup.EvaluateThreat(mob, 1, defense, maxStamina, dodge);
            AtlasThreat t3 = AtlasMatchup.EvaluateThreat(mob, 3, defense, maxStamina, dodge);
            PlaybookAttack p = new PlaybookAttack
            {
                Source = mob,
                Item = item.Prefab,
                Secondary = mob.Secondary,
                Animation = a.Animation,
                Projectile = a.Projectile,
                Type = a.Type,
                Range = a.Range,
                Angle = a.Angle,
                AiRange = item.AiRange,
                AiRangeMin = item.AiRangeMin,
                Interval = item.AiInterval,
                Force = item.AttackForce * a.ForceMultiplier,
                Velocity = a.ProjectileVelocity,
                Chain = a.ChainLevels,
                Shots = Math.Max(1, a.Projectiles) * Math.Max(1, a.Bursts),
                RawL1 = t1.RawMean,
                L1 = Hit(t1),
                L3 = Hit(t3),
                BlockSafe = t1.BlockSafe,
                ParryWorth = t1.ParryWorth,
                RollNeeded = t1.RollNeeded,
                Lethal = t1.LethalUnblocked
            };
            // Element shares are worked out only when the packet is above zero; otherwise they
            // stay at their defaults. Example: 30 poison in a 60 packet gives PoisonShare 0.5.
            float packet = t1.Packet.ToCharacters;
            if (packet > 0f)
            {
                p.PoisonShare = t1.Packet.Poison / packet;
                p.FrostShare = t1.Packet.Frost / packet;
                p.FireShare = t1.Packet.Fire / packet;
            }
            // Classification needs Shots, Velocity, Range and Angle already set, so it comes after
            // the initialiser.
            Classify(p, mob, t1.RawMean > 0f);
            // Trivial is read after Classify has set the shape: a damaging attack whose unblocked
            // level-one damage is at most 5% of the reference health, e.g. 10 or less against 200
            // health.
            p.Trivial = p.Damaging && t1.Unblocked.Final <= 0.05f * defense.MaxHealth;
            // A ranged attack that matters and that the AI will not use closer than 5 metres gets
            // that minimum as its deny distance; DenyRange later keeps the smallest of these.
            if (p.RangedKind && !p.Trivial && p.AiRangeMin >= 5f)
            {
                p.DenyInside = p.AiRangeMin;
            }
            ChooseDefence(p, t1, defense);
            return p;
        }

        private static PlaybookHit Hit(AtlasThreat t) => new PlaybookHit
        {
            Raw = t.RawMean, Unblocked = t.Unblocked.Final, Blocked = t.Blocked.Final, Parried = t.Parried.Final
        };

        // What the attack does, not what it carries. Priority decides role when an attack is more than one thing.
        private static void Classify(PlaybookAttack a, AtlasMobAttack mob, bool dealsDamage)
        {
            // The checks run in a fixed priority order and return at the first match, so an attack
            // that fits several shapes takes the earliest.
            string tokens = Tokens(mob);
            bool projectile = a.Type == AtlasAttackType.Projectile || a.Type == AtlasAttackType.TriggerProjectile;
            a.Support = PlaybookSupport.None;
            // No attack type or a teleport token makes it Utility before anything else is checked,
            // even if it deals damage.
            if (a.Type == AtlasAttackType.None || Has(tokens, "teleport"))
            {
                a.Shape = PlaybookShape.Utility;
                return;
            }
            // Projectiles and attacks without damage are first tested as heal, zone hazard, summon
            // or buff; a damaging projectile that matches none of these falls through to the
            // velocity checks.
            if (projectile || !dealsDamage)
            {
                if (Has(tokens, "heal")) { a.Shape = PlaybookShape.Support; a.Support = PlaybookSupport.Heal; return; }
                if (Has(tokens, "meteor", "spike", "fissure", "wall", "roar", "blowup", "explode")) { a.Shape = PlaybookShape.Hazard; return; }
                // "summoned" also contains "summon", so it is excluded to keep attacks carrying
                // that word out of Summon.
                if (Has(tokens, "spawn", "summon", "egg", "call") && !Has(tokens, "summoned")) { a.Shape = PlaybookShape.Support; a.Support = PlaybookSupport.Summon; return; }
                if (!dealsDamage)
                {
                    if (Has(tokens, "protect", "buff", "support")) { a.Shape = PlaybookShape.Support; a.Support = PlaybookSupport.Buff; return; }
                    // A non-damaging attack with a projectile name but no keyword is a Hazard;
                    // without one it is Utility.
                    a.Shape = a.Projectile.Length > 0 ? PlaybookShape.Hazard : PlaybookShape.Utility;
                    return;
                }
            }
            // Reached only by damaging attacks, and by projectiles that matched no support or
            // hazard word.
            if (a.Type == AtlasAttackType.Area) { a.Shape = PlaybookShape.Area; return; }
            bool burst = Has(tokens, "aoe", "nova", "flame");
            if (projectile)
            {
                // A projectile at 1 or less is treated as a standing Hazard; up to 15 with a burst
                // word is a Cloud; otherwise six or more shots make a Volley. Example: 3
                // projectiles in 2 bursts is 6 shots, a Volley.
                if (a.Velocity <= 1f) { a.Shape = PlaybookShape.Hazard; }
                else if (burst && a.Velocity <= 15f) { a.Shape = PlaybookShape.Cloud; }
                else { a.Shape = a.Shots >= 6 ? PlaybookShape.Volley : PlaybookShape.Projectile; }
            }
            else
            {
                // Non-projectiles: a projectile name plus a burst word is a Cloud, a whole lunge
                // word a Lunge, and a long narrow reach (15 or more, at most 60 degrees) is
                // handled as a Projectile.
                if (a.Projectile.Length > 0 && burst) { a.Shape = PlaybookShape.Cloud; }
                else if (HasWord(tokens, LungeWords)) { a.Shape = PlaybookShape.Lunge; }
                else if (a.Range >= 15f && a.Angle <= 60f) { a.Shape = PlaybookShape.Projectile; }
                else { a.Shape = PlaybookShape.Melee; }
            }
        }

        private static void ChooseDefence(PlaybookAttack a, AtlasThreat t1, AtlasDefense defense)
        {
            // Each call resets defence, fallback and roll, so a shape that sets nothing leaves
            // Auto, Auto and None.
            a.Defence = PlaybookDefence.Auto;
            a.Fallback = PlaybookDefence.Auto;
            a.Roll = PlaybookRoll.None;
            switch (a.Shape)
            {
                // Utility and Support attacks are ignored and keep no roll.
                case PlaybookShape.Utility:
                    a.Defence = PlaybookDefence.Ignore;
                    a.WhyDefence = "utility";
                    break;
                case PlaybookShape.Support:
                    a.Defence = PlaybookDefence.Ignore;
                    a.WhyDefence = a.Support == PlaybookSupport.Heal ? "support-heal"
                                 : a.Support == PlaybookSupport.Buff ? "support-buff"
                                 : a.Support == PlaybookSupport.Summon ? "support-summon" : "support-other";
                    break;
                // Hazards are set directly to stepping out with a backward roll, the same roll
                // RollFor would give for this shape.
                case PlaybookShape.Hazard:
                    a.Defence = PlaybookDefence.StepOut;
                    a.Roll = PlaybookRoll.Back;
                    a.Fallback = PlaybookDefence.Roll;
                    a.WhyDefence = "hazard";
                    a.WhyRoll = "roll-back-zone";
                    break;
                default:
                    // A trivial attack keeps Auto defence and fallback but still gets a roll
                    // direction and reason.
                    if (a.Trivial)
                        {
                        a.WhyDefence = "trivial";
                        a.Roll = RollFor(a);
                        a.WhyRoll = RollWhy(a);
                        break;
                    }
                    switch (a.Shape)
                    {
                        case PlaybookShape.Area:
                        case PlaybookShape.Cloud:
                            a.Defence = PlaybookDefence.StepOut;
                            a.Fallback = PlaybookDefence.Roll;
                            a.WhyDefence = a.Shape == PlaybookShape.Cloud ? "cloud" : "area";
                            break;
                        case PlaybookShape.Volley:
                            // A volley is blocked only when the threat says a block is safe;
                            // otherwise the companion steps out.
                            if (t1.BlockSafe) { a.Defence = PlaybookDefence.Block; a.Fallback = PlaybookDefence.StepOut; a.WhyDefence = "volley-block"; }
                            else { a.Defence = PlaybookDefence.StepOut; a.Fallback = PlaybookDefence.Roll; a.WhyDefence = "volley-step"; }
                            break;
                        case PlaybookShape.Projectile: // ranged
                            // Fast means a velocity of 30 or more or a reach of 15 or more; slower
                            // projectiles are stepped out of.
                            if (a.Velocity >= 30f || a.Range >= 15f)
                            {
                                // When a block is unsafe the fallback is still Block if a guard is
                                // available and the blocked damage stays under the reference
                                // health; otherwise StepOut.
                                if (t1.BlockSafe) { a.Defence = PlaybookDefence.Block; a.Fallback = PlaybookDefence.Roll; a.WhyDefence = "projectile-fast-block"; }
                                else { a.Defence = PlaybookDefence.Roll; a.Fallback = t1.GuardAvailable && BlockSurvivable(t1, defense) ? PlaybookDefence.Block : PlaybookDefence.StepOut; a.WhyDefence = "projectile-fast-roll"; }
                            }
                            else { a.Defence = PlaybookDefence.StepOut; a.Fallback = t1.BlockSafe ? PlaybookDefence.Block : PlaybookDefence.Roll; a.WhyDefence = "projectile-slow-step"; }
                            break;
                        default: // melee, lunge
                            // Melee and lunges prefer a parry when one is worth it, then a safe
                            // block, and otherwise a roll.
                            if (t1.ParryWorth) { a.Defence = PlaybookDefence.Parry; a.Fallback = t1.BlockSafe ? PlaybookDefence.Block : PlaybookDefence.Roll; a.WhyDefence = "melee-parry"; }
                            else if (t1.BlockSafe) { a.Defence = PlaybookDefence.Block; a.Fallback = PlaybookDefence.Roll; a.WhyDefence = "melee-block"; }
                            else { a.Defence = PlaybookDefence.Roll; a.Fallback = t1.GuardAvailable && BlockSurvivable(t1, defense) ? PlaybookDefence.Block : PlaybookDefence.StepOut; a.WhyDefence = "melee-roll"; }
                            break;
                    }
                    a.Roll = RollFor(a);
                    a.WhyRoll = RollWhy(a);
                    break;
            }
        }

        // A guard the companion can survive.
        private static bool BlockSurvivable(AtlasThreat t1, AtlasDefense defense) => t1.Blocked.Final < defense.MaxHealth;

        /// <summary>
        /// Zones send the roll backward, ranged lines aside, and melee swings of 100 degrees or
        /// more through, e.g. a 120-degree swing gives Through. Support and Utility get None.
        /// </summary>
        private static PlaybookRoll RollFor(PlaybookAttack a)
        {
            switch (a.Shape)
            {
                case PlaybookShape.Area:
                case PlaybookShape.Cloud:
                case PlaybookShape.Hazard: return PlaybookRoll.Back;
                case PlaybookShape.Projectile:
                case PlaybookShape.Volley: return PlaybookRoll.Aside;
                case PlaybookShape.Melee:
                case PlaybookShape.Lunge: return a.Angle >= 100f ? PlaybookRoll.Through : PlaybookRoll.Aside;
                default: return PlaybookRoll.None;
            }
        }

        /// <summary>
        /// Gives the reason text for the roll RollFor picks and mirrors its cases, so a change to
        /// one needs the same change in the other.
        /// </summary>
        private static string RollWhy(PlaybookAttack a)
        {
            switch (a.Shape)
            {
                case PlaybookShape.Area:
                case PlaybookShape.Cloud:
                case PlaybookShape.Hazard: return "roll-back-zone";
                case PlaybookShape.Projectile:
                case PlaybookShape.Volley: return "roll-aside-line";
                case PlaybookShape.Melee:
                case PlaybookShape.Lunge: return a.Angle >= 100f
                    ? "roll-through-wide" : a.Shape == PlaybookShape.Lunge ? "roll-aside-lunge" : "roll-aside-narrow";
                default: return "";
            }
        }

        private static void Summarise(AtlasCatalog catalog, PlaybookEntry e, float referenceHealth)
        {
            // referenceHealth is the reference loadout's max health, which sets the 35% exposure
            // threshold below.
            AtlasCreature c = e.Creature;
            PlaybookFlags flags = PlaybookFlags.None;
            float reach = 0f;
            float worstRaw = 0f;
            float packScore = 0f;
            float meleeCount = 0f;
            bool narrowMelee = true;
            bool anyDamaging = false;
            PlaybookAttack worst = null;
            // One pass over the attacks gathers role flags, melee reach, how many ranged attacks
            // there are, and the attack with the highest unblocked level-one damage.
            foreach (var u in e.Attacks)
            {
                if (u.Shape == PlaybookShape.Support)
                {
                    if (u.Support == PlaybookSupport.Heal) { flags |= PlaybookFlags.Healer; }
                    else if (u.Support == PlaybookSupport.Buff) { flags |= PlaybookFlags.Buffer; }
                    else if (u.Support == PlaybookSupport.Summon) { flags |= PlaybookFlags.Summoner; }
                    continue;
                }
                // A Hazard always sets Area, sets Ranged when it sounds thrown or breathed, and
                // counts as damaging only if its raw level-one damage is above zero.
                if (u.Shape == PlaybookShape.Hazard)
                    {
                    flags |= PlaybookFlags.Area;
                    if (Has(Tokens(u.Source), "meteor", "roar", "spit", "breath")) { flags |= PlaybookFlags.Ranged; }
                    if (u.RawL1 > 0f)
                    {
                        anyDamaging = true;
                        if (u.L1.Unblocked > worstRaw) { worstRaw = u.L1.Unblocked; worst = u; }
                    }
                    continue;
                }
                // Non-damaging attacks add no flags, reach or counts.
                if (!u.Damaging) { continue; }
                anyDamaging = true;
                if (u.Chain > 0) { flags |= PlaybookFlags.Combo; }
                if (u.Lethal) { flags |= PlaybookFlags.OneShot; }
                switch (u.Shape)
                {
                    case PlaybookShape.Melee:
                    case PlaybookShape.Lunge:
                        // Only Melee and Lunge feed reach and melee count; any one wider than 60
                        // degrees clears narrowMelee.
                        meleeCount++;
                        reach = Math.Max(reach, u.Range);
                        if (u.Angle > 60f) { narrowMelee = false; }
                        if (u.Shape == PlaybookShape.Lunge) { flags |= PlaybookFlags.Charger; }
                        break;
                    case PlaybookShape.Area:
                        flags |= PlaybookFlags.Area;
                        Zone(u, ref flags);
                        break;
                    case PlaybookShape.Cloud:
                        flags |= PlaybookFlags.Area | PlaybookFlags.Ranged;
                        Zone(u, ref flags);
                        // packScore counts damaging Cloud, Volley and Projectile attacks; it is
                        // compared with meleeCount to judge whether the creature mainly fights at
                        // range.
                        packScore += 1f;
                        break;
                    case PlaybookShape.Volley:
                        flags |= PlaybookFlags.Ranged | PlaybookFlags.Volley;
                        packScore += 1f;
                        break;
                    case PlaybookShape.Projectile:
                        flags |= PlaybookFlags.Ranged;
                        packScore += 1f;
                        break;
                }
                // The comparison is strict and starts from 0, so ties keep the earlier attack and
                // an attack with no unblocked damage never becomes the worst.
                if (u.L1.Unblocked > worstRaw) { worstRaw = u.L1.Unblocked; worst = u; }
            }
            if (!anyDamaging) { flags |= PlaybookFlags.NoDamage; }
            if (c.Flying) { flags |= PlaybookFlags.Flying; }
            // A boss is always marked StaggerImmune, which Finish later pushes onto its attacks.
            if (c.Boss) { flags |= PlaybookFlags.Boss | PlaybookFlags.StaggerImmune; }
            // Walk and run speed both at or below zero means Immobile; otherwise a run speed of 7
            // or more is Fast, 4 or less is Slow, and anything between is neither.
            if (Math.Max(c.WalkSpeed, c.RunSpeed) <= 0f) { flags |= PlaybookFlags.Immobile; }
            else
            {
                if (c.RunSpeed >= 7f) { flags |= PlaybookFlags.Fast; }
                if (c.RunSpeed <= 4f) { flags |= PlaybookFlags.Slow; }
            }
            // Pack is set if any spawn entry for this prefab allows a group of 3 or more.
            foreach (AtlasSpawn s in catalog.Spawns)
            {
                if (!string.Equals(s.Creature, c.Prefab, StringComparison.Ordinal)) { continue; }
                if (s.GroupMax >= 3) { flags |= PlaybookFlags.Pack; break; }
            }
            // DenyRange can add the DenyRange flag, so Flags is stored only after it runs.
            DenyRange(e, ref flags);
            GapCloser(e);
            e.Flags = flags;
            e.MaxReach = reach;
            e.Worst = worst;
            e.Defence = worst != null ? worst.Defence : PlaybookDefence.Auto;
            e.Roll = worst != null ? worst.Roll : PlaybookRoll.None;
            // Example: with 200 reference health, an unblocked worst hit of 70 or more counts as
            // exposing.
            bool expose = worstRaw >= 0.35f * referenceHealth;
            bool sniper = worst != null && (worst.Shape == PlaybookShape.Projectile
                || worst.Shape == PlaybookShape.Volley || worst.Shape == PlaybookShape.Cloud);
            e.Band = PlaybookBand.Melee;
            e.KeepRangeMeters = 0f;
            if (anyDamaging)
            {
                // Operator precedence groups this as sniper, or (packScore above zero and not
                // below meleeCount).
                bool ranged = sniper || packScore > 0f && packScore >= meleeCount;
                if ((flags & PlaybookFlags.Immobile) != 0)
                {
                    // An immobile creature with 4 metres of reach or any ranged attack is held off
                    // at reach plus 2.5, at least 5: reach 4 gives 6.5 metres.
                    if (reach >= 4f || packScore > 0f)
                    {
                        e.Band = PlaybookBand.KeepRange;
                        e.KeepRangeMeters = Math.Max(5f, reach + 2.5f);
                    }
                }
                else if (c.Flying)
                {
                    // A flyer with no ranged attack gets Ranged at 300 health or more and Hold
                    // below; one with any ranged attack gets Ranged.
                    e.Band = packScore <= 0f ? (c.Health >= 300f ? PlaybookBand.Ranged : PlaybookBand.Hold) : PlaybookBand.Ranged;
                }
                else if (ranged) { e.Band = PlaybookBand.Melee; }
                else if ((flags & PlaybookFlags.Slow) != 0 && expose && reach >= 4f) { e.Band = PlaybookBand.KeepRange; e.KeepRangeMeters = Math.Max(5f, reach + 2.5f); }
                else if (narrowMelee && meleeCount > 0f && reach >= 4f && c.Health >= 500f) { e.Band = PlaybookBand.Flank; }
                // Element zone flags come only from Area and Cloud attacks, and a Cloud raises
                // packScore, so in practice this catches a grounded creature whose only damage is
                // an elemental Area attack; it is held at 5 metres.
                if ((flags & PlaybookFlags.Area) != 0 && (flags & (PlaybookFlags.PoisonCloud | PlaybookFlags.ColdZone | PlaybookFlags.FireZone)) != 0 && meleeCount <= 0f && packScore <= 0f && !c.Flying && e.Band == PlaybookBand.Melee)
                { e.Band = PlaybookBand.KeepRange; e.KeepRangeMeters = 5f; }
            }
            // The first matching rule sets the rank: support 5, harmless 0, ranged under 500
            // health 4, exposing with 150 health or less 3, 500 health or more 2, otherwise 1.
            if ((flags & (PlaybookFlags.Healer | PlaybookFlags.Buffer | PlaybookFlags.Summoner)) != 0)
            {
                e.PackRank = 5; e.PackWhy = "support";
            }
            else if (!anyDamaging)
            {
                e.PackRank = 0; e.PackWhy = "harmless";
            }
            else if (sniper && c.Health < 500f)
            {
                e.PackRank = 4; e.PackWhy = "ranged";
            }
            else if (expose && c.Health <= 150f && (meleeCount > 0f || packScore > 0f))
            {
                e.PackRank = 3; e.PackWhy = "glass-cannon";
            }
            else if (c.Health >= 500f)
            {
                e.PackRank = 2; e.PackWhy = "brute";
            }
            else
            {
                e.PackRank = 1; e.PackWhy = "ordinary";
            }

            // Kinds that take more than normal damage are listed strongest first, those that take
            // less are listed most resisted first, and a multiplier of exactly 1 goes in neither.
            List<(AtlasDamageKind kind, float mult)> weak = new List<(AtlasDamageKind, float)>();
            List<(AtlasDamageKind kind, float mult)> avoid = new List<(AtlasDamageKind, float)>();
            foreach (AtlasDamageKind k in HitKinds)
            {
                float m = AtlasMatchup.KindMultiplier(c, k);
                if (m > 1f) { weak.Add((k, m)); }
                else if (m < 1f) { avoid.Add((k, m)); }
            }
            weak.Sort((x, y) => y.mult.CompareTo(x.mult));
            avoid.Sort((x, y) => x.mult.CompareTo(y.mult));
            e.Weak = new AtlasDamageKind[weak.Count];
            for (int i = 0; i < weak.Count; i++) { e.Weak[i] = weak[i].kind; }
            e.Avoid = new AtlasDamageKind[avoid.Count];
            for (int i = 0; i < avoid.Count; i++) { e.Avoid[i] = avoid[i].kind; }
            e.BestKind = AtlasMatchup.BestKindAgainst(c, out float best);
            e.BestKindMultiplier = best;
            // If even the best kind does no damage, the entry is made Invulnerable and NeverMelee,
            // overriding the band set above and keeping reach plus 2.5 metres, at least 5.
            if (best <= 0f)
            {
                e.Flags |= PlaybookFlags.Invulnerable;
                e.Band = PlaybookBand.NeverMelee;
                e.KeepRangeMeters = Math.Max(5f, reach + 2.5f);
            }
            AtlasDamageKind bestPhys = AtlasDamageKind.Slash;
            // Starting at -1 means the first physical kind always replaces the default; ties keep
            // the earlier of slash, pierce and blunt.
            float bestPhysMult = -1f;
            float worstPhysMult = float.MaxValue;
            foreach (AtlasDamageKind k in new[] { AtlasDamageKind.Slash, AtlasDamageKind.Pierce, AtlasDamageKind.Blunt })
            {
                float m = AtlasMatchup.KindMultiplier(c, k);
                if (m > bestPhysMult) { bestPhysMult = m; bestPhys = k; }
                if (m < worstPhysMult) { worstPhysMult = m; }
            }
            e.BestPhysical = bestPhys;
            e.BestPhysicalMultiplier = bestPhysMult;
            // PhysicalEdge marks a gap of at least 0.25 between best and worst physical
            // multipliers, e.g. 1.5 against 1.0.
            e.PhysicalEdge = bestPhysMult - worstPhysMult >= 0.25f;
            e.Consumables = Consumables(catalog, e);
            // Punish runs last, once every attack's shape and damage figures are final.
            Punish(e);
        }

        private static void DenyRange(PlaybookEntry e, ref PlaybookFlags flags)
        {
            // The deny distance kept is the smallest DenyInside over all attacks: 8 and 6 give 6.
            float rangedDeny = 0f;
            bool ranged = false;
            bool rangedForm = false;
            foreach (var u in e.Attacks)
            {
                if (u.DenyInside > 0f)
                {
                    ranged = true;
                    rangedDeny = rangedDeny > 0f ? Math.Min(rangedDeny, u.DenyInside) : u.DenyInside;
                }
                else if (u.RangedKind && !u.Trivial || u.Shape == PlaybookShape.Hazard && Has(Tokens(u.Source), "meteor", "roar", "spit", "breath"))
                {
                    rangedForm = true;
                }
            }
            e.DenyRangeMeters = rangedDeny;
            // DenyAllRanged holds only when at least one attack has a deny distance and no ranged
            // form lacks one.
            e.DenyAllRanged = ranged && !rangedForm;
            if (ranged) { flags |= PlaybookFlags.DenyRange; }
        }

        private static void GapCloser(PlaybookEntry e)
        {
            float far = 0f;
            bool backslam = false;
            foreach (var u in e.Attacks)
            {
                // Only damaging, non-trivial melee or Area attacks are checked for gap closing.
                if (!u.Damaging || u.Trivial) { continue; }
                if (!u.Melee && u.Shape != PlaybookShape.Area) { continue; }
                // The backslam check comes before the minimum-range filter, so even a close-range
                // backslam sets NeverBehind.
                if (Has(Tokens(u.Source), "backslam")) { backslam = true; }
                if (u.AiRangeMin <= 3f) { continue; }
                // CloseMeleeMeters is the smallest AI minimum range above 3 metres, or 0 if there
                // is none.
                if (far <= 0f || u.AiRangeMin < far) { far = u.AiRangeMin; }
            }
            e.CloseMeleeMeters = far;
            e.NeverBehind = backslam;
        }

        private static void Zone(PlaybookAttack a, ref PlaybookFlags flags)
        {
            // Each element needs at least half the packet; a half-and-half split can set two
            // flags.
            if (a.PoisonShare >= 0.5f) { flags |= PlaybookFlags.PoisonCloud; }
            if (a.FrostShare >= 0.5f) { flags |= PlaybookFlags.ColdZone; }
            if (a.FireShare >= 0.5f) { flags |= PlaybookFlags.FireZone; }
        }

        private static bool InFreezingBiome(AtlasCatalog catalog, AtlasCreature c, out bool cold)
        {
            // cold is cleared first so it is false whenever no freezing biome matches.
            cold = false;
            bool any = false;
            // The creature's own biomes and its location biomes are merged before matching against
            // the catalog's biome list.
            AtlasBiomeSet set = c.Biomes | c.LocationBiomes;
            foreach (AtlasBiomeInfo info in catalog.Biomes)
            {
                if (!Contains(set, info.Biome) || !info.Freezing) { continue; }
                any = true;
                // Returns whether any matching biome is freezing, and reports in cold whether one
                // of those is also cold.
                if (info.Cold) { cold = true; }
            }
            return any;
        }

        public static bool Contains(AtlasBiomeSet set, AtlasBiome biome)
        {
            switch (biome)
            {
                case AtlasBiome.Meadows: return (set & AtlasBiomeSet.Meadows) != 0;
                case AtlasBiome.BlackForest: return (set & AtlasBiomeSet.BlackForest) != 0;
                case AtlasBiome.Swamp: return (set & AtlasBiomeSet.Swamp) != 0;
                case AtlasBiome.Mountain: return (set & AtlasBiomeSet.Mountain) != 0;
                case AtlasBiome.Plains: return (set & AtlasBiomeSet.Plains) != 0;
                case AtlasBiome.Mistlands: return (set & AtlasBiomeSet.Mistlands) != 0;
                case AtlasBiome.AshLands: return (set & AtlasBiomeSet.AshLands) != 0;
                case AtlasBiome.DeepNorth: return (set & AtlasBiomeSet.DeepNorth) != 0;
                // Any biome not named above is tested against the Ocean bit.
                default: return (set & AtlasBiomeSet.Ocean) != 0;
            }
        }

        private static PlaybookNeed AttackNeed(PlaybookEntry e, PlaybookConsumableKind kind, string config)
        {
            PlaybookNeed need = PlaybookNeed.None;
            foreach (var a in e.Attacks)
            {
                string key = ConfigKey(a.Source);
                // Attacks with an empty key belong to every configuration; keyed attacks count
                // only for their own key, so a call with "" looks at default attacks alone.
                if (key.Length > 0 && !string.Equals(key, config, StringComparison.Ordinal)) { continue; }
                if (!a.Damaging || a.RawL1 <= 0f) { continue; }
                float share = kind == PlaybookConsumableKind.PoisonResist ? a.PoisonShare
                    : kind == PlaybookConsumableKind.FrostResist ? a.FrostShare : a.FireShare;
                float relevant = share * a.RawL1;
                // Example: 120 raw damage at 0.5 share gives 60 and makes the resist Required; 60
                // raw at 0.4 gives 24 and makes it Useful.
                if (relevant >= 60f && share >= 0.5f)
                {
                    need = PlaybookNeed.Required;
                }
                else if (need < PlaybookNeed.Useful && relevant >= 20f && share >= 0.35f)
                {
                    need = PlaybookNeed.Useful;
                }
            }
            return need;
        }

        private static PlaybookConsumable[] Consumables(AtlasCatalog catalog, PlaybookEntry e)
        {
            List<string> keys = new List<string>();
            foreach (var u in e.Attacks)
            {
                string key = ConfigKey(u.Source);
                if (key.Length > 0 && !keys.Contains(key)) { keys.Add(key); }
            }
            // With no keyed attacks a single empty key stands for the default configuration.
            if (keys.Count == 0) { keys.Add(""); }
            List<PlaybookConsumable> list = new List<PlaybookConsumable>(2);
            foreach (PlaybookConsumableKind kind in new[] { PlaybookConsumableKind.PoisonResist, PlaybookConsumableKind.FrostResist, PlaybookConsumableKind.FireResist })
            {
                bool allNeeded = true;
                bool any = false;
                foreach (string key in keys)
                {
                    PlaybookNeed need = AttackNeed(e, kind, key);
                    // A resist is Required only if every configuration requires it, and Useful if
                    // any configuration needs it at least that much.
                    if (need < PlaybookNeed.Required) { allNeeded = false; }
                    if (need >= PlaybookNeed.Useful) { any = true; }
                }
                PlaybookNeed n = allNeeded ? PlaybookNeed.Required : any ? PlaybookNeed.Useful : PlaybookNeed.None;
                // Fire resist is capped at Useful, however much fire damage there is.
                if (kind == PlaybookConsumableKind.FireResist && n > PlaybookNeed.Useful) { n = PlaybookNeed.Useful; }
                string why = n == PlaybookNeed.None ? "" : kind == PlaybookConsumableKind.FireResist ? "fire-share" : kind == PlaybookConsumableKind.PoisonResist ? "poison-share" : "frost-share";
                // A freezing biome raises frost need to Useful, or to Required when one of those
                // biomes is cold, and replaces the reason only when that raises the level.
                if (kind == PlaybookConsumableKind.FrostResist && InFreezingBiome(catalog, e.Creature, out bool cold))
                {
                    PlaybookNeed w = cold ? PlaybookNeed.Required : PlaybookNeed.Useful;
                    if (w > n) { n = w; why = "freezing-biome"; }
                }
                if (n != PlaybookNeed.None) { list.Add(new PlaybookConsumable(kind, n, why, false)); }
            }
            return list.ToArray();
        }

        private static string ConfigKey(AtlasMobAttack m)
        {
            // The prefixes keep set groups, random weapons, random items and other slots in
            // separate key spaces; the default slot has an empty key shared by all configurations.
            switch (m.Slot)
            {
                case AtlasLoadoutSlot.Default: return "";
                case AtlasLoadoutSlot.Set: return "s:" + m.Group;
                case AtlasLoadoutSlot.RandomWeapon: return "w:" + m.Item.Prefab;
                case AtlasLoadoutSlot.RandomItem: return "i:" + m.Item.Prefab;
                default: return "x:" + m.Item.Prefab;
            }
        }

        internal static bool CadenceAttack(PlaybookAttack a)
        {
            // The negated comparison also rejects a NaN interval; attacks the AI keeps more than 3
            // metres away never count toward cadence.
            if (!(a.Interval > 0f) || a.AiRangeMin > 3f) { return false; }
            if (a.Melee) { return true; }
            // A close damaging Area attack counts only when its AI range is 4 or less and no whole
            // token is a movement word.
            return a.Shape == PlaybookShape.Area && a.Damaging && a.AiRange <= 4f
                && !HasWord(Tokens(a.Source), MovementWords);
        }

        internal static float ShortestCloseWindup(PlaybookEntry e)
        {
            float fastest = 0f;
            foreach (var a in e.Attacks)
            {
                // Uses only cadence attacks that have a valid timing recorded for this prefab,
                // item and secondary flag; returns 0 when none qualify.
                if (!CadenceAttack(a) || !AttackTimings.Source.TryGet(e.Prefab, a.Item, a.Secondary, out AttackTiming t)
                    || !t.Valid) { continue; }
                if (fastest <= 0f || t.WindupToHit < fastest) { fastest = t.WindupToHit; }
            }
            return fastest;
        }

        private static void Punish(PlaybookEntry e)
        {
            List<string> keys = new List<string>();
            foreach (var u in e.Attacks)
            {
                string key = ConfigKey(u.Source);
                if (key.Length > 0 && !keys.Contains(key)) { keys.Add(key); }
            }
            if (keys.Count == 0) { keys.Add(""); }
            float cadence = 0f;
            foreach (string slot in keys)
            {
                // Within one configuration each item counts once, so two attacks sharing an item
                // add only one rate.
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                double rate = 0.0;
                float steady = 0f;
                foreach (var a in e.Attacks)
                {
                    string key = ConfigKey(a.Source);
                    if (key.Length > 0 && !string.Equals(key, slot, StringComparison.Ordinal)) { continue; }
                    if (!CadenceAttack(a)) { continue; }
                    if (!seen.Add(a.Item)) { continue; }
                    // Rates add: items with intervals of 2 and 4 seconds give 0.75 attacks per
                    // second, which is one every 1.33 seconds.
                    rate += 1.0 / a.Interval;
                    if (AttackTimings.Source.TryGet(e.Prefab, a.Item, a.Secondary, out AttackTiming timing)
                        && timing.HasDuration)
                    { steady = steady <= 0f ? timing.Duration : Math.Min(steady, timing.Duration); }
                }
                if (rate <= 0.0) { continue; }
                float pair = (float)(1.0 / rate);
                // An attack that takes longer to play out than the combined interval stretches the
                // gap to its shortest duration.
                if (steady > pair) { pair = steady; }
                // The shortest gap across configurations becomes the cadence; configurations with
                // no cadence attacks are skipped.
                if (cadence <= 0f || pair < cadence) { cadence = pair; }
            }
            e.CadenceSeconds = cadence;
            // The window subtracts a fixed 0.6 seconds and never goes below zero: a 1.33 second
            // cadence leaves about 0.73.
            e.WindowSeconds = cadence > 0f ? Math.Max(0f, cadence - 0.25f - 0.35f) : 0f;
            for (int wi = 0; wi < 10; wi++)
            {
                // Swings per weapon index are the window divided by that index's nominal swing,
                // floored and capped at 6; the small addition keeps an exact multiple from
                // rounding down. PunishSwings needs room for ten entries.
                e.PunishSwings[wi] = e.WindowSeconds > 0f
                    ? Math.Min(6, (int)Math.Floor(e.WindowSeconds / PlaybookWeapons.NominalSwing[wi] + 0.0001f))
                    : 0;
            }
            // NoPunish looks only at weapon index 1.
            e.NoPunish = e.PunishSwings[1] <= 0;
        }

        // A nudge, not a verdict: only the strongest weapon answers are kept, and only the names.
        public static void FillWeapons(AtlasCatalog catalog, PlaybookEntry e, int count = 3)
        {
            // Rank depth is the tier plus one, capped at 7, and at most count rows come back.
            List<AtlasOffenseRow> ranked = AtlasMatchup.RankWeapons(catalog, e.Creature, 1, 1, 0f, Math.Min(7, e.Tier + 1), count);
            List<string> names = new List<string>(ranked.Count);
            foreach (AtlasOffenseRow row in ranked)
            {
                int slash = row.Label.IndexOf('/');
                // Keeps the text before the first '/', and the whole label when there is none or
                // it starts with '/'.
                names.Add(slash > 0 ? row.Label.Substring(0, slash) : row.Label);
            }
            e.BestWeapons = names.ToArray();
        }

        /// <summary>
        /// Unlike Summarise, this skips hazards and picks the first damaging attack even if it
        /// deals no unblocked damage, with later ties losing.
        /// </summary>
        internal static void Headline(PlaybookEntry e)
        {
            PlaybookAttack worst = null;
            foreach (var a in e.Attacks)
            {
                if (!a.Damaging) { continue; }
                if (worst == null || a.L1.Unblocked > worst.L1.Unblocked) { worst = a; }
            }
            e.Worst = worst;
            e.Defence = worst != null ? worst.Defence : PlaybookDefence.Auto;
            e.Roll = worst != null ? worst.Roll : PlaybookRoll.None;
        }

        internal static void Repunish(PlaybookEntry e)
        {
            // A cap of zero or less leaves the swings untouched.
            if (e.PunishCap <= 0) { return; }
            for (int i = 0; i < 10; i++)
            {
                // Clamps all ten entries to the cap and then recomputes NoPunish from index 1.
                e.PunishSwings[i] = Math.Min(e.PunishSwings[i], e.PunishCap);
            }
            e.NoPunish = e.PunishSwings[1] <= 0;
        }

        /// <summary>
        /// The damage kinds tested for the weak and avoid lists in Summarise.
        /// </summary>
        private static readonly AtlasDamageKind[] HitKinds = { AtlasDamageKind.Blunt, AtlasDamageKind.Slash, AtlasDamageKind.Pierce, AtlasDamageKind.Fire, AtlasDamageKind.Frost, AtlasDamageKind.Lightning, AtlasDamageKind.Poison, AtlasDamageKind.Spirit };

        /// <summary>
        /// Matched as whole words by HasWord, so "ram" does not match inside longer words.
        /// </summary>
        private static readonly string[] LungeWords = { "jump", "pounce", "rush", "charge", "ram", "leap", "dive", "takeoff" };
        /// <summary>
        /// Area attacks whose tokens contain one of these whole words are left out of cadence.
        /// </summary>
        private static readonly string[] MovementWords = { "dodge", "dodger", "jump", "kamikaze", "explode", "roll", "charge", "rush", "leap" };
    }
}
