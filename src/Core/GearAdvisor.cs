/*
 * Turns a snapshot of the companion's visible gear and situation into equip and unequip steps,
 * without acting on the world itself. Plan rejects an empty list or a busy companion, then runs
 * the hand policy and the armor policy on one GearPlan. Each policy adds steps, may set a Hold
 * reason, and adds notes that end up in Detail. The hand policy scores melee weapons, work tools,
 * bows with their chosen ammo, and shields through Offense and Defense; the armor policy searches
 * small per-slot candidate lists for the loadout with the highest LoadoutValue. Swaps are
 * throttled by value margins and by the change times read from GearMemory, while Surplus
 * separately lists gear ids that a sale may take.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core {
    /// <summary>
    /// The companion's gear policy, in a form the host can test: it reads observations
    /// and decides nothing about the world. The host assembles a GearContext and the
    /// equippable items it can see, calls Plan, and executes the returned steps.
    /// </summary>
    public static class GearAdvisor {
        /// <summary>
        /// False for NaN and both infinities, true for ordinary values and zero.
        /// </summary>
        public static bool Finite(float value) {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Non-finite input becomes 0 instead of spreading NaN; for example 1.7 clamps to 1 and
        /// -0.2 clamps to 0.
        /// </summary>
        private static float Clamp01(float value) {
            if (!Finite(value)) return 0.0f;
            return Math.Max(0.0f, Math.Min(1.0f, value));
        }

        // NaN and the infinities mean "no offense", not a winning weapon.
        private static float NonNegative(float value) {
            // Negative values also become 0, so a negative damage entry can never subtract from a
            // sum.
            return Finite(value) && value > 0.0f ? value : 0.0f;
        }

        private static string F1(float value) {
            // InvariantCulture keeps a dot as the decimal separator in notes whatever the host
            // locale; 12.34 prints as 12.3.
            return value.ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// SkillDamage = 0.4 + 0.6 * skill, skill clamped to 0..1; a non-finite skill counts as 0.
        /// </summary>
        public static float SkillDamage(float skill) {
            // With skill 0.5 this gives 0.4 + 0.3 = 0.7; an untrained weapon still keeps 40% of
            // its damage, and full skill reaches 1.0.
            return 0.4f + 0.6f * Clamp01(skill);
        }

        /// <summary>
        /// 0.05 when stamina, its maximum or the cost is not usable, 1 for a free swing,
        /// otherwise the swings that fit above the reserve floor
        /// max(8, maxStamina * clamp(reserveFraction, 0.15, 0.5)) + 0.1, divided by 4 and
        /// clamped to 0.05..1.
        /// </summary>
        public static float StaminaFactor(float stamina, float maxStamina, float reserveFraction, float cost) {
            // Unreadable stamina figures give the 0.05 floor rather than 0, so such a weapon is
            // still ranked by its other factors instead of being zeroed out.
            if (!Finite(stamina) || !Finite(maxStamina) || maxStamina <= 0.0f || !Finite(cost)) return 0.05f;
            if (cost <= 0.0f) return 1.0f;
            // A NaN or infinite reserveFraction falls back to 0.2 before the 0.15..0.5 clamp.
            // Example: max 100 with reserve 0.2 gives a floor of max(8, 20) + 0.1 = 20.1.
            float floor = Math.Max(8.0f, maxStamina * Math.Max(0.15f, Math.Min(0.5f, Finite(reserveFraction) ? reserveFraction : 0.2f))) + 0.1f;
            float swings = Math.Max(0.0f, stamina - floor) / cost;
            // Continuing with cost 10: stamina 40 leaves 19.9 / 10 = 1.99 swings, and 1.99 / 4 is
            // about 0.50. Four or more spare swings give 1, and none gives the 0.05 floor.
            return Math.Max(0.05f, Math.Min(1.0f, swings / 4.0f));
        }

        /// <summary>
        /// 0 for broken, unusable, NaN or fewer than one use left, 1 for unlimited uses,
        /// otherwise uses / 20 clamped to 0.15..1.
        /// </summary>
        public static float DurabilityFactor(GearItem item) {
            // CombatCapable uses this factor as its gate, so a zero here removes the weapon from
            // the hand candidates altogether.
            if (item.Broken || !item.Usable) return 0.0f;
            float uses = item.UsesLeft;
            if (float.IsNaN(uses)) return 0.0f;
            if (float.IsPositiveInfinity(uses)) return 1.0f;
            // Negative infinity and any count below one land here. Example: 10 uses give 0.5,
            // while 2 uses give 0.1, which is raised to the 0.15 floor.
            if (uses < 1.0f) return 0.0f;
            return Math.Max(0.15f, Math.Min(1.0f, uses / 20.0f));
        }

        /// <summary>
        /// Offense without ammo item: damage * skillDamage(skill) * stamina * durability.
        /// </summary>
        public static float Offense(GearItem weapon, GearContext ctx, float ammoDamage) {
            // Passes no ammo item, so a bow scored through this overload under active resistance
            // keeps its scalar damage in ResistedDamage.
            return Offense(weapon, ctx, ammoDamage, null);
        }

        /// <summary>
        /// The weapon's per-type damage (9 entries, plus the ammo's for a bow) weighted by
        /// the enemy's multipliers (8 entries; the ninth type counts fully). Non-finite or
        /// negative multipliers count as 0. Any array of the wrong length returns the scalar.
        /// </summary>
        public static float ResistedDamage(GearItem weapon, GearItem ammo, float[] multipliers, float scalar) {
            float[] own = weapon.DamageByType;
            // Any malformed array lets the caller's scalar stand. Resistance facts therefore only
            // take effect when the host supplies full arrays for the weapon, the enemy and, for
            // bows, the ammo.
            if (own == null || own.Length != 9 || multipliers == null || multipliers.Length != 8) return scalar;
            float[] add = null;
            if (weapon.Kind == GearKind.Bow) {
                add = ammo != null ? ammo.DamageByType : null;
                if (add == null || add.Length != 9) return scalar;
            }
            float total = 0.0f;
            for (int i = 0; i < 9; i++) {
                // For a bow, the ammo's entry of the same type is added; each entry is clamped at
                // 0 first.
                float typed = NonNegative(own[i]) + (add != null ? NonNegative(add[i]) : 0.0f);
                // The ninth type has no enemy multiplier and always counts at 1. Example: 10 of
                // type 0 at multiplier 0.5 plus 4 of the ninth type gives 5 + 4 = 9.
                float multiplier = i < 8 ? (Finite(multipliers[i]) && multipliers[i] > 0.0f ? multipliers[i] : 0.0f) : 1.0f;
                total += typed * multiplier;
            }
            return total;
        }

        /// <summary>
        /// Extended offense: scalar = Damage (plus ammoDamage for a bow); with active
        /// resistance facts the scalar is replaced by ResistedDamage. The result is scaled
        /// by skill, stamina and durability.
        /// </summary>
        public static float Offense(GearItem weapon, GearContext ctx, float ammoDamage, GearItem ammo) {
            if (weapon == null || !weapon.Usable || weapon.Broken) return 0.0f;
            // Ammo damage joins the scalar only for bows; for every other kind the argument has no
            // effect.
            float scalar = NonNegative(weapon.Damage) + (weapon.Kind == GearKind.Bow ? NonNegative(ammoDamage) : 0.0f);
            // With resistance active, the typed sum replaces the scalar rather than being added to
            // it.
            if (ctx.ResistActive) scalar = ResistedDamage(weapon, ammo, ctx.ResistMultipliers, scalar);
            // Example: damage 20, skill 0.5 (factor 0.7), spare stamina for four swings (1) and 10
            // uses left (0.5) give 20 * 0.7 * 1 * 0.5 = 7.
            return scalar * SkillDamage(weapon.SkillFactor) * StaminaFactor(ctx.Stamina, ctx.MaxStamina, ctx.ReserveFraction, weapon.AttackStamina) * DurabilityFactor(weapon);
        }

        /// <summary>
        /// min(expected hit, block power), times 0.35 plus 25% per extra opponent (up to
        /// three) and the context's defense scale, times 1.4 under half health, times the
        /// blocker's durability.
        /// </summary>
        public static float Defense(GearItem blocker, GearContext ctx) {
            // Any item with positive block power counts as a blocker, so melee weapons also earn
            // defense here; PlanHands adds that defense to their value.
            if (blocker == null || blocker.Broken || !Finite(blocker.BlockPower) || blocker.BlockPower <= 0.0f) return 0.0f;
            // An unknown, zero or non-finite expected hit defaults to 25, so in that case block
            // power above 25 adds nothing.
            float hit = ctx.ExpectedHit > 0.0f && Finite(ctx.ExpectedHit) ? ctx.ExpectedHit : 25.0f;
            // Example: three opponents give 0.35 * (1 + 0.25 * 2) = 0.525. One or zero opponents
            // give 0.35, and more than four add no further bonus. A missing or non-positive
            // defense scale counts as 1.
            float opponentScale = 0.35f * (1.0f + 0.25f * Math.Max(0, Math.Min(3, ctx.Opponents - 1))) * (Finite(ctx.DefenseScale) && ctx.DefenseScale > 0.0f ? ctx.DefenseScale : 1.0f);
            // A NaN health fraction fails this comparison and gets no boost.
            float healthScale = ctx.HealthFraction < 0.5f ? 1.4f : 1.0f;
            // Continuing: an expected hit of 30 against block 20 at health 0.4 gives 0.525 * 1.4 *
            // 20 = 14.7 before durability. Shields use ShieldDurability, which ignores Usable;
            // other blockers use DurabilityFactor.
            return opponentScale * healthScale * Math.Min(hit, blocker.BlockPower) * (blocker.Kind == GearKind.Shield ? ShieldDurability(blocker) : DurabilityFactor(blocker));
        }

        // Shield durability: 0 when broken or below one use, 1 for unlimited uses,
        // otherwise uses / 20 clamped to 0.15..1.
        private static float ShieldDurability(GearItem shield) {
            // Unlike DurabilityFactor there is no Usable check, so a shield flagged unusable still
            // defends while it has uses left.
            if (shield.Broken) return 0.0f;
            float uses = shield.UsesLeft;
            if (float.IsNaN(uses) || uses < 1.0f) return 0.0f;
            if (float.IsPositiveInfinity(uses)) return 1.0f;
            return Math.Max(0.15f, Math.Min(1.0f, uses / 20.0f));
        }

        /// <summary>
        /// Armor points, 15% less at 10% durability or below, and times 1 + 2 * movement
        /// modifier (floored at half) for slowing pieces once the companion carries 85%.
        /// </summary>
        public static float ArmorValue(GearItem piece, GearContext ctx) {
            // Broken pieces and non-positive or non-finite armor score 0; PlanArmor relies on this
            // to keep broken pieces out of its candidate lists.
            if (piece == null || piece.Broken || !Finite(piece.Armor) || piece.Armor <= 0.0f) return 0.0f;
            float value = piece.Armor;
            // A NaN durability fraction fails this test and keeps full value. Example: armor 20 at
            // 5% durability becomes 17.
            if (piece.DurabilityFraction <= 0.1f) value *= 0.85f;
            if (ctx.CarryRatio >= 0.85f && Finite(piece.MovementModifier) && piece.MovementModifier < 0.0f) {
                // Only slowing pieces are scaled. Example: a modifier of -0.05 gives 0.9, so 17
                // becomes 15.3; a modifier of -0.25 or lower hits the 0.5 floor.
                value *= Math.Max(0.5f, 1.0f + 2.0f * piece.MovementModifier);
            }
            return value;
        }

        private static int Compare(float valueA, float valueB, bool equippedA, bool equippedB, float rawA, float rawB, string nameA, string nameB) {
            // A positive result means A ranks above B. The order is higher value, then the
            // equipped item, then the higher raw stat, then the name that sorts first ordinally,
            // which is why the name arguments are swapped. Callers replace only on a result above
            // 0, so a full tie keeps the earlier item.
            if (valueA != valueB) return valueA > valueB ? 1 : -1;
            if (equippedA != equippedB) return equippedA ? 1 : -1;
            if (rawA != rawB) return rawA > rawB ? 1 : -1;
            return string.CompareOrdinal(nameB ?? "", nameA ?? "");
        }

        // NA (never changed) or a backwards clock means no wait.
        private static bool IntervalOk(float last, float now, float interval) {
            // Example: last 10, now 14 and interval 6 give false, so the change is held; now 16
            // gives true. An interval of 0 passes whenever the clock runs forward.
            return !Finite(now) || !Finite(last) || now < last || now - last >= interval;
        }

        /// <summary>The policy. items: the equippable items the host can see, worn pieces
        /// among them with Equipped true; a null/empty list or busy means no Steps.</summary>
        public static GearPlan Plan(IReadOnlyList<GearItem> items, GearContext ctx, GearMemory memory) {
            // Hands are planned before armor. PlanArmor writes Hold only while it still equals
            // Keep, so a hold set by the hand policy is the one reported.
            GearPlan plan = new GearPlan();
            // Any missing input or an empty list yields NoGear with no steps. A busy companion
            // yields HoldBusy, but that is checked only after the input check.
            if (items == null || ctx == null || memory == null || items.Count == 0) {
                plan.Hold = GearReason.NoGear;
                plan.Detail = "no items";
                return plan;
            }
            if (ctx.Busy) {
                plan.Hold = GearReason.HoldBusy;
                plan.Detail = "busy: attack/block/dodge/swim";
                return plan;
            }
            List<string> notes = new List<string>(4);
            PlanHands(items, ctx, memory, plan, notes);
            PlanArmor(items, ctx, memory, plan, notes);
            // Detail holds each policy's notes joined by "; ", or, when neither added one, the
            // names of the worn pieces.
            plan.Detail = notes.Count == 0 ? "keep: " + Describe(items) : string.Join("; ", notes.ToArray());
            return plan;
        }

        private static string Describe(IReadOnlyList<GearItem> items) {
            List<string> worn = new List<string>(4);
            for (int i = 0; i < items.Count; i++) {
                // Only equipped items of a kind other than Other are named, joined with " + ";
                // with none, the text is "nothing equipped".
                if (items[i].Equipped && items[i].Kind != GearKind.Other) worn.Add(items[i].Name);
            }
            return worn.Count == 0 ? "nothing equipped" : string.Join(" + ", worn.ToArray());
        }

        private static bool IsHandKind(GearKind kind) {
            // Tools count as hand items, so a held tool becomes the equipped hand for PlanHands;
            // shields are tracked separately as the off hand.
            return kind == GearKind.OneHanded || kind == GearKind.TwoHanded || kind == GearKind.Bow || kind == GearKind.Tool;
        }

        private static bool CombatCapable(GearItem item) {
            // True exactly when DurabilityFactor is positive, that is, the item is usable, intact
            // and has at least one use left.
            return item.Usable && !item.Broken && DurabilityFactor(item) > 0.0f;
        }

        private static GearItem BestShield(IReadOnlyList<GearItem> items, GearContext ctx) {
            GearItem bestShield = null;
            // Because the best defense starts at 0 and the check below skips non-positive defense,
            // a shield must defend to be chosen. When none does, null comes back and PlanHands
            // pairs no shield.
            float bestDefense = 0.0f;
            for (int i = 0; i < items.Count; i++) {
                GearItem item = items[i];
                if (item.Kind != GearKind.Shield || item.Broken) continue;
                float candidateDefense = Defense(item, ctx);
                if (candidateDefense <= 0.0f) continue;
                // Ties on defense go to the equipped shield, then to higher block power, then to
                // name order.
                if (bestShield == null || Compare(candidateDefense, bestDefense, item.Equipped, bestShield.Equipped, item.BlockPower, bestShield.BlockPower, item.Name, bestShield.Name) > 0) {
                    bestShield = item;
                    bestDefense = candidateDefense;
                }
            }
            return bestShield;
        }

        private static GearItem AmmoFor(IReadOnlyList<GearItem> items, GearItem bow, GearContext ctx) {
            // The rule-based choice runs only when smart ammo is on and a threat is known.
            // Otherwise, and whenever it picks nothing, the simple best-damage rule below decides.
            if (ctx == null || !ctx.AmmoSmart || !ctx.HasThreat) return AmmoFor(items, bow);
            List<AmmoOption> options = new List<AmmoOption>(4);
            List<GearItem> matching = new List<GearItem>(4);
            for (int i = 0; i < items.Count; i++) {
                GearItem item = items[i];
                if (item.Kind != GearKind.Ammo || item.Count <= 0 || !string.Equals(item.AmmoType, bow.AmmoType, StringComparison.Ordinal)) continue;
                // Each option's Id is its index in matching, which is how the returned choice maps
                // back to an item.
                options.Add(new AmmoOption { Id = matching.Count, Name = item.Name, Count = item.Count, DamageByType = item.DamageByType, Damage = NonNegative(item.Damage), Equipped = item.Equipped });
                matching.Add(item);
            }
            if (options.Count == 0) return null;
            // The bow's expected damage comes from its per-type array weighted by the ammo
            // multipliers when it has such an array, else from its scalar damage.
            float expected = bow.DamageByType != null ? WeaponResistanceRules.Expected(bow.DamageByType, ctx.AmmoMultipliers) : NonNegative(bow.Damage);
            string reason;
            int choice = AmmoChoiceRules.Choose(options, ctx.AmmoMultipliers, expected, ctx.EnemyMaxHealth, ctx.EnemyBoss, ctx.Opponents, true, out reason);
            // WithHysteresis is told whether the first choice was made on a cheapest basis, judged
            // by the reason text starting with "cheapest".
            choice = AmmoChoiceRules.WithHysteresis(options, choice, ctx.AmmoMultipliers, reason.StartsWith("cheapest", StringComparison.Ordinal));
            // A negative choice means the rules picked nothing, so the simple rule below decides.
            return choice >= 0 ? matching[choice] : AmmoFor(items, bow);
        }

        private static GearItem AmmoFor(IReadOnlyList<GearItem> items, GearItem bow) {
            GearItem bestAmmo = null;
            GearItem bestEquipped = null;
            for (int i = 0; i < items.Count; i++) {
                GearItem item = items[i];
                if (item.Kind != GearKind.Ammo || item.Count <= 0 || !string.Equals(item.AmmoType, bow.AmmoType, StringComparison.Ordinal)) continue;
                // Equipped ammo is tracked apart and wins over any unequipped stack, even a
                // stronger one, so this rule never moves away from a matching equipped stack.
                // Within each group, higher damage wins, then the larger count, then name order.
                if (item.Equipped && (bestEquipped == null || Compare(NonNegative(item.Damage), NonNegative(bestEquipped.Damage), true, true, item.Count, bestEquipped.Count, item.Name, bestEquipped.Name) > 0)) bestEquipped = item;
                if (bestAmmo == null || Compare(NonNegative(item.Damage), NonNegative(bestAmmo.Damage), false, false, item.Count, bestAmmo.Count, item.Name, bestAmmo.Name) > 0) bestAmmo = item;
            }
            return bestEquipped ?? bestAmmo;
        }

        /// <summary>True when half the bow's offense reaches the melee offense divided by 1.5,
        /// with a further 1.5 margin when the bow is not already held.</summary>
        public static bool BlindZoneBowWins(float bowOffense, float meleeOffense, bool bowHeld) {
            // Example: bow 30 and melee 15 give 15 against 10, so the bow wins whether held (needs
            // 10) or not (needs 15). A bow of 24 gives 12 and wins only when already held.
            if (!Finite(bowOffense) || bowOffense <= 0.0f) return false;
            float finiteMelee = Finite(meleeOffense) && meleeOffense > 0.0f ? meleeOffense : 0.0f;
            float bowQuality = bowOffense / 2.0f;
            float meleeQuality = finiteMelee / 1.5f;
            return bowQuality >= meleeQuality * (bowHeld ? 1.0f : 1.5f);
        }

        private static bool BlindZoneBowTaken(Candidate melee, Candidate ranged, float distance, bool bowHeld) {
            if (!Finite(distance)) return false;
            // A held bow keeps a wider window (4.5..13.5) than a switch to it needs (6..12). Small
            // distance changes near the edges therefore do not flip the choice back and forth.
            return (bowHeld ? distance >= 4.5f && distance <= 13.5f : distance >= 6.0f && distance <= 12.0f) && BlindZoneBowWins(ranged.Offense, melee.Offense, bowHeld);
        }

        private static bool WantRanged(Candidate melee, Candidate ranged, GearContext ctx, bool bowHeld, out GearReason reason) {
            // RangedDistance is the default reason. The caller reads the reason only when this
            // returns true, so paths returning false may leave it as it is.
            reason = GearReason.RangedDistance;
            float distance = ctx.Distance;
            // Without any melee weapon the bow is wanted at any distance.
            if (melee == null) {
                reason = GearReason.RangedOnly;
                return true;
            }
            // Under a boss air lease keep-range wins over stay-melee.
            if (ctx.BossAirLease && ctx.KeepRange) {
                reason = GearReason.RangedKeepRange;
                return true;
            }
            if (ctx.BossAirLease && ctx.StayMelee) {
                reason = GearReason.MeleeFight;
                return false;
            }
            // The blind-zone bow exception to a melee-only hold.
            if (ctx.MeleeOnly && ctx.BlindZoneBow && BlindZoneBowTaken(melee, ranged, distance, bowHeld)) {
                reason = GearReason.RangedBlindZone;
                return true;
            }
            if (ctx.MeleeOnly) {
                reason = GearReason.MeleeFight;
                return false;
            }
            // From here on, a NaN or infinite distance keeps the current kind: ranged if a usable
            // bow is held, melee otherwise.
            if (!Finite(distance)) return bowHeld;
            // Hunting uses a wider bow window.
            if (ctx.Hunting) return bowHeld ? (distance >= 4.0f && distance <= 26.0f) : (distance >= 9.0f && distance <= 26.0f);
            // Stay-melee gives way to a ranged threat; after that, keep-range picks the bow
            // without looking at distance.
            if (ctx.StayMelee && !ctx.ThreatRanged) {
                reason = GearReason.MeleeFight;
                return false;
            }
            if (ctx.KeepRange) {
                reason = GearReason.RangedKeepRange;
                return true;
            }
            // Close-quarters override: a host-measured closest enemy within close range
            // overrides the ranged distance window and the shooter bonus. A negative
            // PressedDistance is unmeasured; a boss lease wins above.
            if (Finite(ctx.PressedDistance) && ctx.PressedDistance >= 0.0f && ctx.PressedDistance < (bowHeld ? 4.0f : 6.0f)) {
                reason = GearReason.EnemyClose;
                return false;
            }
            // The melee reach, defaulting to 2 when it is unknown or non-positive, decides how far
            // away counts as beyond approach.
            float safeMeleeDistance = melee.Item.Reach > 0.0f && Finite(melee.Item.Reach) ? melee.Item.Reach : 2.0f;
            bool weakMelee = ctx.ThreatRanged;
            // Example: with reach 2, anything past 3.5 takes this branch. The bow is then wanted
            // only up to 18, and beyond that this returns false.
            if (!ctx.CanApproach && distance > safeMeleeDistance + 1.5f) {
                reason = GearReason.RangedNoApproach;
                return distance <= 18.0f;
            }
            if (weakMelee) reason = GearReason.RangedShooter;
            // A held bow stays between 4 and 18. Switching to a bow needs a distance of 9..12
            // (6..12 against a shooter) and bow offense of at least 60% (30% against a shooter) of
            // melee offense; for example, melee 20 needs a bow of 12, or 6.
            if (bowHeld) return distance >= 4.0f && distance <= 18.0f;
            float ratio = weakMelee ? 0.3f : 0.6f;
            float minDistance = weakMelee ? 6.0f : 9.0f;
            return distance >= minDistance && distance <= 12.0f && ranged.Offense >= melee.Offense * ratio;
        }

        private static void PlanHands(IReadOnlyList<GearItem> items, GearContext ctx, GearMemory memory, GearPlan plan, List<string> notes) {
            // Finds the held hand item and the off-hand shield; if several are flagged equipped,
            // the last one in the list is taken.
            GearItem equippedHand = null;
            GearItem equippedShield = null;
            for (int i = 0; i < items.Count; i++) {
                if (!items[i].Equipped) continue;
                if (IsHandKind(items[i].Kind)) equippedHand = items[i];
                else if (items[i].Kind == GearKind.Shield) equippedShield = items[i];
            }

            // dangerNow needs both a combat situation and a known threat; many of the rules below
            // apply only then.
            bool dangerNow = ctx.Situation == GearSituation.Combat && ctx.HasThreat;
            // In a work situation the hands are left entirely alone, with no steps and no shield
            // or ammo check; Plan still runs the armor policy afterwards.
            if (ctx.Situation == GearSituation.Work) {
                plan.Hold = GearReason.HoldWorkTool;
                notes.Add("hands: held by the task");
                return;
            }
            // Outside danger a held tool stays in hand unless the plan is ordered.
            if (!dangerNow && !ctx.Ordered && equippedHand != null && equippedHand.Kind == GearKind.Tool) {
                plan.Hold = GearReason.HoldWorkTool;
                notes.Add("hands: tool " + equippedHand.Name + " kept outside combat");
                return;
            }
            // The best shield is found once and used both to value one-handed weapons and to pick
            // the off hand later.
            GearItem pairedShield = BestShield(items, ctx);

            Candidate meleeBest = null;
            Candidate toolBest = null;
            Candidate rangedBest = null;
            for (int i = 0; i < items.Count; i++) {
                GearItem weapon = items[i];
                // Broken, unusable or worn-out weapons never become candidates.
                if (!CombatCapable(weapon)) continue;
                if (weapon.Kind == GearKind.OneHanded || weapon.Kind == GearKind.TwoHanded) {
                    // Melee offense is taken without ammo. Ranking compares value, then equipped,
                    // then raw damage, then name.
                    float offense = Offense(weapon, ctx, 0.0f);
                    // One-handed weapons add the best shield's defense; the other kinds
                    // their own.
                    float value = offense + Defense(weapon.Kind == GearKind.OneHanded && pairedShield != null ? pairedShield : weapon, ctx);
                    // Weapons flagged as work tools compete in their own pool, so a tool fights
                    // only when the rules below allow it.
                    if (weapon.WorkTool) {
                        if (toolBest == null || Compare(value, toolBest.Value, weapon.Equipped, toolBest.Item.Equipped, weapon.Damage, toolBest.Item.Damage, weapon.Name, toolBest.Item.Name) > 0) toolBest = new Candidate { Item = weapon, Offense = offense, Value = value };
                        continue;
                    }
                    if (meleeBest == null || Compare(value, meleeBest.Value, weapon.Equipped, meleeBest.Item.Equipped, weapon.Damage, meleeBest.Item.Damage, weapon.Name, meleeBest.Item.Name) > 0) meleeBest = new Candidate { Item = weapon, Offense = offense, Value = value };
                } else if (weapon.Kind == GearKind.Bow) {
                    // A bow without matching ammo in stock is skipped; a bow's value is its
                    // offense alone, with no defense added.
                    GearItem ammo = AmmoFor(items, weapon, ctx);
                    if (ammo == null) continue;
                    float offense = Offense(weapon, ctx, ammo.Damage, ammo);
                    if (rangedBest == null || Compare(offense, rangedBest.Offense, weapon.Equipped, rangedBest.Item.Equipped, weapon.Damage, rangedBest.Item.Damage, weapon.Name, rangedBest.Item.Name) > 0) rangedBest = new Candidate { Item = weapon, Offense = offense, Value = offense };
                }
            }

            // When both pools have a candidate, the real weapon stays the pick if PreferRealWeapon
            // says so or its value is at least the tool's; otherwise the tool takes its place and
            // workToolUsed marks that. The percentage in the notes is 40 when the real weapon is
            // equipped and 50 otherwise; ToolKey and ToolNote only describe the outcome.
            bool workToolUsed = false;
            if (toolBest != null) {
                if (meleeBest == null) {
                    meleeBest = toolBest;
                    plan.ToolKey = "tool-only:" + toolBest.Item.Name;
                    plan.ToolNote = "tool-only: no real melee weapon in the pack, " + toolBest.Item.Name + " " + F1(toolBest.Offense) + " fights";
                } else if (WeaponToolRules.PreferRealWeapon(meleeBest.Offense, toolBest.Offense, meleeBest.Item.Equipped) || meleeBest.Value >= toolBest.Value) {
                    plan.ToolKey = "real-weapon:" + meleeBest.Item.Name + ">" + toolBest.Item.Name;
                    plan.ToolNote = "real-weapon: " + meleeBest.Item.Name + " " + F1(meleeBest.Offense) + " vs tool " + toolBest.Item.Name + " " + F1(toolBest.Offense) + " (>= " + F1(100.0f * (meleeBest.Item.Equipped ? 0.4f : 0.5f)) + "%)";
                } else {
                    plan.ToolKey = "tool-fine:" + meleeBest.Item.Name + "<" + toolBest.Item.Name;
                    plan.ToolNote = "tool-fine: " + meleeBest.Item.Name + " " + F1(meleeBest.Offense) + " < " + F1(100.0f * (meleeBest.Item.Equipped ? 0.4f : 0.5f)) + "% of tool " + toolBest.Item.Name + " " + F1(toolBest.Offense) + ": the tool fights";
                    meleeBest = toolBest;
                    workToolUsed = true;
                }
            }
            // equippedMelee covers any weapon kind, including a held bow, but not a tool. A held
            // bow counts as usable only while it has ammo.
            bool equippedBow = equippedHand != null && equippedHand.Kind == GearKind.Bow;
            bool equippedMelee = equippedHand != null && (equippedHand.Kind == GearKind.OneHanded || equippedHand.Kind == GearKind.TwoHanded || equippedBow);
            bool equippedUsable = equippedMelee && CombatCapable(equippedHand) && (!equippedBow || AmmoFor(items, equippedHand, ctx) != null);

            // Melee is the default pick; a bow is used only when no melee candidate exists or one
            // of the branches below selects it.
            Candidate chosen = meleeBest ?? rangedBest;
            // BestMeleeShield marks a one-handed pick while a shield is available to pair.
            GearReason chosenReason = pairedShield != null && meleeBest != null && meleeBest.Item.Kind == GearKind.OneHanded ? GearReason.BestMeleeShield : GearReason.BestMelee;
            GearReason wantedReason;
            // Manual stance outranks the threat wants, even ranged over a worse or missing weapon.
            if (ctx.Stance == 2 && rangedBest != null && (dangerNow || ctx.Situation == GearSituation.Idle)) {
                // Stance 2 picks the best bow in danger or while idle, even over a stronger melee
                // weapon.
                chosen = rangedBest;
                chosenReason = GearReason.StanceRanged;
            } else if (dangerNow && rangedBest != null && ctx.Stance != 3 && WantRanged(meleeBest, rangedBest, ctx, equippedBow && equippedUsable, out wantedReason)) {
                // WantRanged is consulted only in danger, with a bow candidate and a stance other
                // than 3. It is told a bow is held only when that bow is usable.
                chosen = rangedBest;
                chosenReason = wantedReason;
            } else if (dangerNow && equippedBow && meleeBest != null && ctx.Stance != 3) {
                // Here a held bow gives way to melee, and the reason records why: melee-only, or
                // stay-melee against a non-shooter or under a boss lease, gives MeleeFight;
                // anything else gives EnemyClose.
                chosenReason = ctx.MeleeOnly ? GearReason.MeleeFight : ctx.StayMelee && (!ctx.ThreatRanged || ctx.BossAirLease) ? GearReason.MeleeFight : GearReason.EnemyClose;
            } else if (dangerNow && equippedBow && meleeBest != null) {
                // With stance 3, WantRanged is bypassed and leaving the bow is recorded as
                // StanceMelee.
                chosenReason = GearReason.StanceMelee;
            }
            if (chosen == null) {
                // With no candidate at all, a broken held weapon is removed urgently; otherwise
                // the hands are held with NoWeapon. The off hand and the ammo are not checked on
                // this path.
                if (equippedMelee && equippedHand.Broken) {
                    plan.Steps.Add(new GearStep(GearStepKind.Unequip, equippedHand, GearGroup.Hands, GearReason.WeaponBroken, true));
                    notes.Add("hands: unequip broken " + equippedHand.Name);
                } else {
                    plan.Hold = GearReason.NoWeapon;
                    notes.Add("hands: no usable weapon");
                }
                return;
            }

            bool changedHands = false;
            // Items are matched by Id, so a swap is weighed only when the held item differs from
            // the pick.
            if (equippedHand == null || equippedHand.Id != chosen.Item.Id) {
                // crossKind marks a switch between a bow and a non-bow.
                bool crossKind = equippedBow != (chosen.Item.Kind == GearKind.Bow);
                bool toolSwap = dangerNow && equippedHand != null && equippedHand.WorkTool && equippedMelee && !chosen.Item.WorkTool;
                // A swap is urgent when nothing usable is held, when a bow/melee switch is needed
                // in danger, or when leaving a work tool in danger. Since && binds tighter than
                // ||, the middle term needs all three of its conditions.
                bool urgent = !equippedMelee || !equippedUsable || dangerNow && crossKind && equippedMelee || toolSwap;
                bool toBow = chosen.Item.Kind == GearKind.Bow && !equippedBow && equippedUsable && !toolSwap;
                // Example waits: 2.5 s for an urgent move to a bow and 1.2 s for other urgent
                // swaps; otherwise 0 when ordered, 12 s under active resistance, else 6 s.
                float minInterval = urgent ? (toBow ? 2.5f : 1.2f) : ctx.Ordered ? 0.0f : ctx.ResistActive ? 12.0f : 6.0f;
                // Example: a held weapon worth 20 must be beaten by 23, or by 27 with resistance
                // active.
                float marginNeeded = ctx.ResistActive ? 0.35f : 0.15f;
                // An unusable held item counts as value 0, so any pick beats it.
                float equippedValue = 0.0f;
                if (equippedUsable) {
                    GearItem equippedAmmo = equippedBow ? AmmoFor(items, equippedHand, ctx) : null;
                    // The held weapon is valued like the candidates: a bow by its offense with its
                    // chosen ammo, other weapons with the paired shield's defense or their own.
                    equippedValue = Offense(equippedHand, ctx, equippedAmmo != null ? equippedAmmo.Damage : 0f, equippedAmmo) + (equippedBow ? 0.0f : Defense(equippedHand.Kind == GearKind.OneHanded && pairedShield != null ? pairedShield : equippedHand, ctx));
                }
                // Urgent and cross-kind swaps skip the margin, and an ordered plan accepts any
                // strict gain.
                bool better = urgent || crossKind || chosen.Value >= equippedValue * (1.0f + marginNeeded) || (ctx.Ordered && chosen.Value > equippedValue);
                // Holds apply in order: the interval first, then too small a gain, then
                // encumbrance, which blocks only non-urgent swaps. Only the first matching hold is
                // recorded.
                if (!IntervalOk(memory.HandsChangedAt, ctx.Now, minInterval)) {
                    plan.Hold = GearReason.HoldInterval;
                    // Elapsed time is printed only here, where both times are finite and the wait
                    // has not yet passed.
                    notes.Add("hands: hold, changed " + F1(ctx.Now - memory.HandsChangedAt) + "s ago (min " + F1(minInterval) + "s)");
                } else if (!better) {
                    plan.Hold = GearReason.HoldSmallGain;
                    notes.Add("hands: keep " + (equippedHand?.Name ?? "-") + ", " + chosen.Item.Name + " wins only " + F1(chosen.Value) + " vs " + F1(equippedValue));
                } else if (ctx.Encumbered && !urgent) {
                    plan.Hold = GearReason.HoldOverload;
                    notes.Add("hands: overloaded, optional swap skipped");
                } else {
                    // Reason precedence: empty hands take the chosen reason. An unusable held item
                    // names why (broken, bow without ammo, tool, or otherwise unusable). After
                    // that come a kind switch, then a tool swap, and last an upgrade within the
                    // same kind. ReadyAfterCombat marks leaving a bow for melee outside danger.
                    GearReason reason;
                    if (equippedHand == null) reason = chosenReason;
                    else if (!equippedUsable) reason = equippedHand.Broken ? GearReason.WeaponBroken : equippedBow ? GearReason.NoAmmoSwitch : equippedHand.Kind == GearKind.Tool ? dangerNow ? GearReason.ToolToWeapon : chosenReason : GearReason.WeaponUnusable;
                    else if (crossKind) reason = chosen.Item.Kind == GearKind.Bow || dangerNow ? chosenReason : GearReason.ReadyAfterCombat;
                    else if (toolSwap) reason = GearReason.ToolToWeapon;
                    else reason = chosen.Item.Kind == GearKind.TwoHanded && equippedHand.Kind == GearKind.OneHanded && pairedShield != null ? GearReason.TwoHandedBeatsShield : ctx.ResistActive ? GearReason.ResistanceBetter : GearReason.BetterWeapon;
                    // Leaving a work tool rewrites ToolKey and puts the swap in front of any
                    // ToolNote set earlier.
                    if (equippedHand != null && equippedHand.WorkTool) {
                        plan.ToolKey = "swap:" + equippedHand.Name + ">" + chosen.Item.Name;
                        plan.ToolNote = "swap: " + equippedHand.Name + " -> " + chosen.Item.Name + (plan.ToolNote.Length != 0 ? "; " + plan.ToolNote : "");
                    }
                    // The step carries the urgent flag for the host.
                    plan.Steps.Add(new GearStep(GearStepKind.Equip, chosen.Item, GearGroup.Hands, reason, urgent));
                    notes.Add("hands: " + (equippedHand?.Name ?? "-") + " -> " + chosen.Item.Name + " (" + reason.ToString() + "; value " + F1(chosen.Value) + " vs " + F1(equippedValue) + (dangerNow ? "; dist " + F1(ctx.Distance) + (ctx.ThreatRanged ? "; shooter" : "") + (ctx.CanApproach ? "" : "; no-approach") : "") + ")");
                    changedHands = true;
                }
            }
            // WorkToolFine is reported only when the tool kept fighting, no swap was made and no
            // other hold was set.
            if (workToolUsed && !changedHands && plan.Hold == GearReason.Keep) plan.Hold = GearReason.WorkToolFine;

            // Ammo and shield follow whichever weapon will be in hand: the new pick after a swap,
            // else the held weapon if usable. With neither, planning ends here.
            GearItem targetHand = changedHands ? chosen.Item : (equippedUsable ? equippedHand : null);
            if (targetHand == null) return;
            if (targetHand.Kind == GearKind.Bow) {
                GearItem ammo = AmmoFor(items, targetHand, ctx);
                // Ammo is equipped at once after a weapon swap; otherwise a change of equipped
                // ammo waits 3 s after AmmoChangedAt.
                if (ammo != null && !ammo.Equipped && (changedHands || IntervalOk(memory.AmmoChangedAt, ctx.Now, 3.0f))) {
                    plan.Steps.Add(new GearStep(GearStepKind.Equip, ammo, GearGroup.Ammo, changedHands ? GearReason.AmmoBest : GearReason.AmmoOut, false));
                    notes.Add("ammo: " + ammo.Name + " x" + ammo.Count);
                }
            } else if (targetHand.Kind == GearKind.OneHanded) {
                // A broken held shield counts as an empty off hand, so its replacement is urgent
                // and carries reason ShieldBroken. With no shield to pair, the broken one is just
                // removed.
                bool brokenShield = equippedShield != null && equippedShield.Broken;
                GearItem intactShield = brokenShield ? null : equippedShield;
                if (pairedShield == null) {
                    if (brokenShield) {
                        plan.Steps.Add(new GearStep(GearStepKind.Unequip, equippedShield, GearGroup.OffHand, GearReason.ShieldBroken, true));
                        notes.Add("offhand: unequip broken " + equippedShield.Name);
                    }
                } else if (intactShield == null || pairedShield.Id != intactShield.Id) {
                    bool fillEmpty = intactShield == null;
                    // Replacing an intact shield needs 15% more defense, or any gain when ordered;
                    // for example, a held defense of 10 needs 11.5.
                    bool shieldBetter = fillEmpty || Defense(pairedShield, ctx) >= Defense(intactShield, ctx) * 1.15f || (ctx.Ordered && Defense(pairedShield, ctx) > Defense(intactShield, ctx));
                    // The wait is measured from the last hand change: 1.2 s to fill an empty off
                    // hand, 6 s to replace a shield. A hand swap in this plan or an order skips
                    // the wait.
                    bool shieldSettled = changedHands || ctx.Ordered || IntervalOk(memory.HandsChangedAt, ctx.Now, fillEmpty ? 1.2f : 6.0f);
                    // Encumbrance blocks only replacements, never filling an empty off hand.
                    if (shieldBetter && shieldSettled && (!ctx.Encumbered || fillEmpty)) {
                        plan.Steps.Add(new GearStep(GearStepKind.Equip, pairedShield, GearGroup.OffHand, brokenShield ? GearReason.ShieldBroken : GearReason.ShieldBlocks, fillEmpty));
                        notes.Add("offhand: " + pairedShield.Name + " (block " + F1(pairedShield.BlockPower) + ")");
                    }
                }
            } else if (targetHand.Kind == GearKind.TwoHanded && changedHands && equippedShield != null) {
                // No step is added for the shield; the note records that equipping the two-handed
                // weapon removes it.
                notes.Add("offhand: shield " + equippedShield.Name + " is dropped by the stock equip of the two-handed weapon");
            }
        }

        /// <summary>
        /// Both arrays are indexed by slot as ArmorSlot numbers them, so their order must stay
        /// chest, legs, helmet, shoulder.
        /// </summary>
        private static readonly GearKind[] ArmorKinds = new GearKind[] { GearKind.Chest, GearKind.Legs, GearKind.Helmet, GearKind.Shoulder };
        private static readonly GearGroup[] ArmorGroups = new GearGroup[] { GearGroup.Chest, GearGroup.Legs, GearGroup.Helmet, GearGroup.Shoulder };

        // Index of an armor kind in the loadout arrays; -1 for every other kind.
        private static int ArmorSlot(GearKind kind) {
            switch (kind) {
                case GearKind.Shoulder: return 3;
                case GearKind.Helmet: return 2;
                case GearKind.Legs: return 1;
                case GearKind.Chest: return 0;
                default: return -1;
            }
        }

        /// <summary>Pairwise merge order for the modifiers of worn pieces: whether the next
        /// modifier replaces the current one.</summary>
        public static bool ShouldOverride(byte current, byte next) {
            // Code 4 is never replaced, and 3 replaces any other code. After that, a held 1 or 5
            // blocks 7, a held 2 or 6 blocks 8, 5 blocks 1, 6 blocks 2, and any of 1, 3, 5 or 7
            // blocks 2, 6 and 8. Example: 1 then 5 ends at 5, and 5 then 1 also stays at 5; a held
            // 0 is replaced by any code.
            if (current == 4) return false;
            if (next == 3) return true;
            if ((current == 5 && next == 1) || (current == 6 && next == 2)) return false;
            if (((current == 5 || current == 1) && next == 7) || ((current == 6 || current == 2) && next == 8)) return false;
            if ((current == 1 || current == 5 || current == 7 || current == 3) && (next == 2 || next == 6 || next == 8)) return false;
            return true;
        }

        /// <summary>The damage multiplier behind each modifier code; every other code,
        /// including 0, is 1.0.</summary>
        public static float ModifierMultiplier(byte code) {
            // LoadoutValue uses 1 minus this multiplier, so codes below 1 add hazard value and
            // codes above 1 subtract it.
            switch (code) {
                case 1: return 0.5f; // Resistant
                case 2: return 1.5f; // Weak
                case 3: return 0.0f; // Immune
                case 4: return 0.0f; // Ignore
                case 5: return 0.25f; // VeryResistant
                case 6: return 2.0f; // VeryWeak
                case 7: return 0.75f;
                case 8: return 1.25f;
                default: return 1.0f;
            }
        }

        /// <summary>Strongest modifier a worn set shows for one damage type (0..7), merged
        /// pairwise with ShouldOverride; 0 when no piece shows one.</summary>
        public static byte WornModifier(GearItem[] worn, int type) {
            byte best = 0;
            // Only types 0..7 have armor modifiers; the ninth damage type never does.
            if (worn == null || type < 0 || type >= 8) return best;
            for (int i = 0; i < worn.Length; i++) {
                byte[] mods = worn[i] != null ? worn[i].ArmorMods : null;
                if (mods == null || mods.Length != 8) continue;
                byte next = mods[type];
                // Zero and codes above 8 are skipped. The merge runs in array order, which matters
                // where ShouldOverride gives different answers for the two orders.
                if (next != 0 && next <= 8 && ShouldOverride(best, next)) best = next;
            }
            return best;
        }

        private static float SetValue(GearSetFit fit, GearContext ctx) {
            // A sneak set while sneaking, or a ranged set in stance 2, earns 30; None earns 0;
            // every other case earns 4.
            switch (fit) {
                case GearSetFit.None: return 0.0f;
                case GearSetFit.Sneak: return ctx.Sneaking ? 30.0f : 4.0f;
                case GearSetFit.Ranged: return ctx.Stance == 2 ? 30.0f : 4.0f;
                default: return 4.0f;
            }
        }

        /// <summary>The loadout value the armor policy maximizes: armor value of the worn
        /// pieces, plus for each hazard type target * (1 - multiplier of the worn modifier)
        /// with target = min(60, hazard), plus 30 for frost cover in a frost environment,
        /// plus the bonus of each complete armor set. Outputs the hazard and set parts.</summary>
        public static float LoadoutValue(GearItem[] worn, GearContext ctx, out float hazard, out float set) {
            float have = 0.0f;
            hazard = 0.0f;
            set = 0.0f;
            // A missing array or context scores 0, with no hazard or set part.
            if (worn == null || ctx == null) return have;
            for (int i = 0; i < worn.Length; i++) {
                if (worn[i] != null) have += ArmorValue(worn[i], ctx);
            }
            float[] index = ctx.ArmorHazard;
            if (index != null && index.Length == 8) {
                for (int t = 0; t < 8; t++) {
                    // Each type's hazard counts up to 60. Example: hazard 40 with code 1 worn adds
                    // 40 * 0.5 = 20; code 2 would subtract 20, and code 3 adds the full 40.
                    float target = Math.Min(60.0f, NonNegative(index[t]));
                    if (target <= 0.0f) continue;
                    byte modifier = WornModifier(worn, t);
                    hazard += target * (1.0f - ModifierMultiplier(modifier));
                }
            }
            // Frost environment: a flat bonus for any frost cover.
            if (ctx.FrostEnvironment && ModifierMultiplier(WornModifier(worn, 4)) < 1.0f) hazard += 30.0f;

            // Each set counts once, at its first worn piece. A later piece sees an earlier member
            // and is skipped, while the first piece counts itself and every later member. Example:
            // chest and legs of a two-piece set give one bonus.
            for (int i = 0; i < worn.Length; i++) {
                GearItem piece = worn[i];
                if (piece == null || piece.SetSize <= 0 || string.IsNullOrEmpty(piece.SetName)) continue;
                bool representative = true;
                int count = 0;
                for (int j = 0; j < worn.Length && representative; j++) {
                    GearItem other = worn[j];
                    if (other == null || !string.Equals(other.SetName, piece.SetName, StringComparison.Ordinal)) continue;
                    if (j < i) representative = false; else count++;
                }
                // The set is complete once count reaches SetSize; a set with fewer pieces worn
                // earns nothing here.
                if (representative && count >= piece.SetSize) set += SetValue(piece.SetFit, ctx);
            }
            return have + hazard + set;
        }

        private static bool ResistsHazard(GearItem piece, GearContext ctx) {
            // Used only to pick reason ArmorResist: true when the piece lowers damage for a type
            // with positive hazard, or for type 4 in a frost environment.
            byte[] mods = piece.ArmorMods;
            if (mods == null || mods.Length != 8) return false;
            float[] index = ctx.ArmorHazard;
            for (int t = 0; t < 8; t++) {
                if (ModifierMultiplier(mods[t]) >= 1.0f) continue;
                if ((t == 4 && ctx.FrostEnvironment) || (index != null && index.Length == 8 && NonNegative(index[t]) > 0.0f)) return true;
            }
            return false;
        }

        private static float ArmorPotential(GearItem piece, int slot, GearContext ctx, GearItem[] scratch) {
            // scratch is shared with PlanArmor, so it is cleared first and the slot reset
            // afterwards; no other piece leaks into the score.
            for (int j = 0; j < scratch.Length; j++) scratch[j] = null;
            scratch[slot] = piece;
            float h, s;
            float value = LoadoutValue(scratch, ctx, out h, out s);
            scratch[slot] = null;
            // A set piece gets a share of its set bonus, so it ranks ahead of an equal lone piece;
            // for example, a four-piece set worth 4 adds 1 per piece.
            if (piece.SetSize > 0 && !string.IsNullOrEmpty(piece.SetName)) value += SetValue(piece.SetFit, ctx) / piece.SetSize;
            return value;
        }

        private static float SearchLoadout(List<GearItem>[] cands, GearItem[] fixedPieces, GearContext ctx, GearItem[] result, out float hazard, out float set) {
            hazard = 0.0f;
            set = 0.0f;
            int[] counts = new int[4];
            int[] indices = new int[4];
            GearItem[] scratch = new GearItem[4];
            // A slot counts 1 when a piece is fixed there, else its number of candidates, or 0
            // when it has none and stays empty.
            for (int i = 0; i < 4; i++) counts[i] = fixedPieces[i] != null ? 1 : cands[i] != null ? cands[i].Count : 0;
            float bestValue = 0.0f;
            float bestHazard = 0.0f;
            float bestSet = 0.0f;
            int bestEquipped = -1;
            float bestArmor = 0.0f;
            bool found = false;
            // Walks the whole cross product of slot choices like an odometer. With at most five
            // candidates per slot that is at most 625 loadouts; with every slot empty it is
            // exactly one all-null loadout scoring 0.
            do {
                int equipped = 0;
                float armor = 0.0f;
                for (int i = 0; i < 4; i++) {
                    scratch[i] = fixedPieces[i] ?? (counts[i] > 0 ? cands[i][indices[i]] : null);
                    if (scratch[i] == null) continue;
                    if (scratch[i].Equipped) equipped++;
                    if (Finite(scratch[i].Armor)) armor += scratch[i].Armor;
                }
                float h, s;
                float value = LoadoutValue(scratch, ctx, out h, out s);
                // On an exact value tie the most-equipped loadout wins, then the higher armor.
                if (!found || value > bestValue || (value == bestValue && (equipped > bestEquipped || (equipped == bestEquipped && armor > bestArmor)))) {
                    // The first loadout is always taken, so result is filled even when every value
                    // is 0.
                    found = true; bestValue = value; bestEquipped = equipped; bestArmor = armor; bestHazard = h; bestSet = s;
                    for (int i = 0; i < 4; i++) result[i] = scratch[i];
                }
                // Advances the first slot that still has a next candidate and resets the slots
                // before it; slots counting 0 or 1 are always passed over. Example: counts 2, 1,
                // 3, 0 give 6 loadouts.
                int position = 0;
                for (; position < 4; position++) {
                    if (counts[position] > 1 && ++indices[position] < counts[position]) break;
                    indices[position] = 0;
                }
                if (position == 4) break;
            } while (true);
            hazard = bestHazard;
            set = bestSet;
            // The hazard and set parts returned belong to the best loadout and feed the caller's
            // notes and reasons.
            return bestValue;
        }

        private static void PlanArmor(IReadOnlyList<GearItem> items, GearContext ctx, GearMemory memory, GearPlan plan, List<string> notes) {
            // Same danger test as PlanHands; here it restricts swaps during combat.
            bool dangerNow = ctx.Situation == GearSituation.Combat && ctx.HasThreat;
            GearItem[] worn = new GearItem[4];
            List<GearItem>[] candidates = new List<GearItem>[4];
            GearItem[] scratch = new GearItem[4];
            bool anyArmor = false;
            for (int i = 0; i < items.Count; i++) {
                GearItem item = items[i];
                // Non-armor kinds are skipped, but any armor item at all, even a broken one, lets
                // the policy run.
                int slot = ArmorSlot(item.Kind);
                if (slot < 0) continue;
                anyArmor = true;
                // If several pieces in one slot are flagged equipped, the last one is taken as
                // worn.
                if (item.Equipped) worn[slot] = item;
                // Pieces without armor value are candidates only when worn and not broken.
                if (ArmorValue(item, ctx) <= 0.0f && !(item.Equipped && !item.Broken)) continue;
                (candidates[slot] ?? (candidates[slot] = new List<GearItem>(4))).Add(item);
            }
            // Without any armor item, no step or note is made.
            if (!anyArmor) return;
            // Per armor slot the best five by standalone value, then an exact search over
            // the small cross product (at most 625 loadouts). A worn piece that falls
            // outside the cap takes the fifth place.
            for (int slot = 0; slot < 4; slot++) {
                List<GearItem> list = candidates[slot];
                if (list == null) continue;
                float[] potentials = new float[list.Count];
                // Potentials are computed once, then an insertion sort orders the list best first,
                // with ties going to equipped, then armor, then name.
                for (int i = 0; i < list.Count; i++) potentials[i] = ArmorPotential(list[i], slot, ctx, scratch);
                for (int i = 1; i < list.Count; i++) {
                    GearItem item = list[i];
                    float potential = potentials[i];
                    int j = i - 1;
                    while (j >= 0 && Compare(potential, potentials[j], item.Equipped, list[j].Equipped, item.Armor, list[j].Armor, item.Name, list[j].Name) > 0) {
                        list[j + 1] = list[j];
                        potentials[j + 1] = potentials[j];
                        j--;
                    }
                    list[j + 1] = item;
                    potentials[j + 1] = potential;
                }
                if (list.Count > 5) {
                    GearItem keepWorn = worn[slot];
                    // The worn piece's rank is checked before trimming, so a worn piece that
                    // ranked lower can take the fifth place.
                    bool wornOutside = keepWorn != null && list.IndexOf(keepWorn) >= 5;
                    list.RemoveRange(5, list.Count - 5);
                    if (wornOutside) list[4] = keepWorn;
                }
            }
            // A broken worn piece with no candidate for its slot is unequipped.
            for (int slot = 0; slot < 4; slot++) {
                // Broken pieces never become candidates, because ArmorValue scores them 0 and the
                // worn exception needs an intact piece. A broken worn piece therefore stays only
                // when another candidate exists for its slot, and the final loop then replaces it
                // urgently.
                GearItem piece = worn[slot];
                if (piece != null && piece.Broken && (candidates[slot] == null || candidates[slot].Count <= 0)) {
                    plan.Steps.Add(new GearStep(GearStepKind.Unequip, piece, ArmorGroups[slot], GearReason.ArmorBroken, true));
                    notes.Add(ArmorKinds[slot].ToString() + ": unequip broken " + piece.Name);
                }
            }
            GearItem[] target = new GearItem[4];
            for (int slot = 0; slot < 4; slot++) {
                // Worn intact pieces still in the capped list are pinned for the keep-worn search;
                // the other slots stay free.
                if (worn[slot] != null && !worn[slot].Broken && candidates[slot] != null && candidates[slot].Contains(worn[slot])) target[slot] = worn[slot];
            }
            GearItem[] paired = new GearItem[4];
            GearItem[] searched = new GearItem[4];
            // currentValue is the best loadout that keeps the pinned pieces and fills the rest;
            // bestValue ignores what is worn.
            float currentValue = SearchLoadout(candidates, target, ctx, paired, out float pairedHazard, out float pairedSet);
            float bestValue = SearchLoadout(candidates, new GearItem[4], ctx, searched, out float hazard, out float set);
            // The loadout keeping the worn pieces is the default; the free search replaces it
            // only when the gain, interval and load allow.
            GearItem[] chosen = paired;
            bool repairWorn = false;
            float unequipped = 0.0f;
            for (int i = 0; i < 4; i++) {
                // Any slot where the two results differ marks a change. unequipped sums the armor
                // value of the kept loadout's pieces that would go.
                if (!ReferenceEquals(searched[i], paired[i])) { repairWorn = true; if (paired[i] != null) unequipped += ArmorValue(paired[i], ctx); }
            }
            // A small tolerance keeps float noise from counting as a hazard or set gain.
            bool hazardGain = hazard > pairedHazard + 0.001f;
            bool setGain = set > pairedSet + 0.001f;
            if (repairWorn) {
                float improvement = bestValue - currentValue;
                // Wait after the last armor change: none when ordered, 5 s for a hazard gain, 20 s
                // otherwise.
                float swapInterval = ctx.Ordered ? 0.0f : hazardGain ? 5.0f : 20.0f;
                // In danger, the free loadout is weighed only for a hazard gain worth 10 or more;
                // otherwise the kept loadout stands and no hold is set.
                if (!dangerNow || (hazardGain && improvement >= 10.0f)) {
                    // Checked in order: the wait, then a gain that is positive and at least 15% of
                    // the armor being replaced (any positive gain when ordered; replacing 20 armor
                    // needs 3), then encumbrance.
                    if (!IntervalOk(memory.ArmorChangedAt, ctx.Now, swapInterval)) {
                        if (plan.Hold == GearReason.Keep) plan.Hold = GearReason.HoldInterval;
                    } else if (improvement > 0.0f && (improvement >= unequipped * 0.15f || ctx.Ordered)) {
                        if (ctx.Encumbered) {
                            if (plan.Hold == GearReason.Keep) plan.Hold = GearReason.HoldOverload;
                        } else {
                            chosen = searched;
                            // The loadout note appears only when a hazard or set part is non-zero
                            // on either side.
                            if (hazard != 0.0f || set != 0.0f || pairedHazard != 0.0f || pairedSet != 0.0f)
                                notes.Add("armor loadout " + F1(currentValue) + " -> " + F1(bestValue) + " (resist " + F1(pairedHazard) + " -> " + F1(hazard) + ", set " + F1(pairedSet) + " -> " + F1(set) + ")");
                        }
                    } else if (plan.Hold == GearReason.Keep) {
                        plan.Hold = GearReason.HoldSmallGain;
                    }
                }
            }

            // Steps come from the chosen loadout, which is the kept one unless it was replaced
            // above. Even the kept loadout can fill empty slots or replace broken pieces, and
            // those steps are urgent.
            for (int slot = 0; slot < 4; slot++) {
                GearItem wanted = chosen[slot];
                GearItem current = worn[slot];
                // A null wanted slot is left alone, so this loop never unequips; only the
                // broken-piece step above does.
                if (wanted == null || (current != null && wanted.Id == current.Id)) continue;
                bool fillEmpty = current == null;
                bool repairBroken = current != null && current.Broken;
                // Reason precedence: empty slot, then broken piece, then a piece resisting a
                // current hazard when the hazard part improved, then a set piece when the set part
                // improved, else BetterArmor.
                GearReason reason = fillEmpty ? GearReason.ArmorEmptySlot : repairBroken ? GearReason.ArmorBroken : hazardGain && ResistsHazard(wanted, ctx) ? GearReason.ArmorResist : setGain && wanted.SetSize > 0 && !string.IsNullOrEmpty(wanted.SetName) ? GearReason.ArmorSet : GearReason.BetterArmor;
                plan.Steps.Add(new GearStep(GearStepKind.Equip, wanted, ArmorGroups[slot], reason, fillEmpty || repairBroken));
                notes.Add(ArmorKinds[slot].ToString() + ": " + (current?.Name ?? "-") + " -> " + wanted.Name + " (" + reason.ToString() + "; armor " + F1(current != null ? ArmorValue(current, ctx) : 0.0f) + " -> " + F1(ArmorValue(wanted, ctx)) + ")");
            }
        }

        /// <summary>The ids of surplus gear a housekeeping sale may take: armor, shields and
        /// non-tool weapons that are not equipped and are not the best of their slot or kind,
        /// the best resistance per damage type, the best weapon per main damage type, or the
        /// best pieces of a complete armor set. Work tools are never listed.</summary>
        public static List<int> Surplus(IReadOnlyList<GearItem> items) {
            List<int> ids = new List<int>();
            // Starts from the ids of equipped items, then adds the best of each group; every
            // audited item not kept is listed.
            if (items == null || items.Count == 0) return ids;
            HashSet<int> keep = new HashSet<int>();
            for (int i = 0; i < items.Count; i++) {
                if (items[i].Equipped) keep.Add(items[i].Id);
            }
            // Per slot, keeps the piece with the best raw armor and, for each of the eight damage
            // types, the best piece lowering it, as ranked by KeepsBetter. Broken pieces stay
            // eligible and lose only ties on value.
            for (int slot = 0; slot < 4; slot++) {
                GearItem armor = null;
                GearItem[] perType = new GearItem[8];
                for (int i = 0; i < items.Count; i++) {
                    GearItem item = items[i];
                    if (ArmorSlot(item.Kind) != slot) continue;
                    float armorValue = Finite(item.Armor) ? item.Armor : 0.0f;
                    if (armor == null || KeepsBetter(item, armorValue, armor, Finite(armor.Armor) ? armor.Armor : 0.0f)) armor = item;
                    byte[] mods = item.ArmorMods;
                    if (mods == null || mods.Length != 8) continue;
                    for (int t = 0; t < 8; t++) {
                        if (ModifierMultiplier(mods[t]) >= 1.0f) continue;
                        if (perType[t] == null || KeepsBetter(item, armorValue, perType[t], Finite(perType[t].Armor) ? perType[t].Armor : 0.0f)) perType[t] = item;
                    }
                }
                if (armor != null) keep.Add(armor.Id);
                for (int t = 0; t < 8; t++) {
                    if (perType[t] != null) keep.Add(perType[t].Id);
                }
            }
            // Complete sets are kept whole.
            List<string> names = new List<string>(2);
            for (int i = 0; i < items.Count; i++) {
                GearItem piece = items[i];
                // Each set name is handled once, at its first armor piece in the list.
                if (ArmorSlot(piece.Kind) < 0 || piece.SetSize <= 0 || string.IsNullOrEmpty(piece.SetName) || names.Contains(piece.SetName)) continue;
                names.Add(piece.SetName);
                GearItem[] slotBest = new GearItem[4];
                int pieces = 0;
                for (int j = 0; j < items.Count; j++) {
                    GearItem other = items[j];
                    int slot = ArmorSlot(other.Kind);
                    if (slot < 0 || !string.Equals(other.SetName, piece.SetName, StringComparison.Ordinal)) continue;
                    // Completeness counts distinct slots held, so two helmets of the same set
                    // count as one piece; the best piece per slot is kept.
                    if (slotBest[slot] == null) pieces++;
                    if (slotBest[slot] == null || KeepsBetter(other, Finite(other.Armor) ? other.Armor : 0.0f, slotBest[slot], Finite(slotBest[slot].Armor) ? slotBest[slot].Armor : 0.0f)) slotBest[slot] = other;
                }
                // Incomplete sets keep nothing here, though their pieces may still be kept by the
                // slot rules.
                if (pieces < piece.SetSize) continue;
                for (int j = 0; j < 4; j++) {
                    if (slotBest[j] != null) keep.Add(slotBest[j].Id);
                }
            }
            foreach (GearKind kind in new GearKind[] { GearKind.OneHanded, GearKind.TwoHanded, GearKind.Bow }) {
                GearItem best = null;
                float bestScore = 0.0f;
                GearItem[] perType = new GearItem[8];
                float[] perTypeScore = new float[8];
                for (int i = 0; i < items.Count; i++) {
                    GearItem item = items[i];
                    // Work tools set no benchmark for the weapons.
                    if (item.Kind != kind || item.WorkTool) continue;
                    // Example: damage 30 at skill 0.5 scores 30 * 0.7 = 21; durability and stamina
                    // play no part here.
                    float score = NonNegative(item.Damage) * SkillDamage(item.SkillFactor);
                    if (best == null || KeepsBetter(item, score, best, bestScore)) {
                        best = item;
                        bestScore = score;
                    }
                    // A weapon with no positive typed damage has no main type, so it is kept only
                    // if it is the best of its kind or equipped.
                    int main = MainDamageType(item);
                    if (main >= 0 && (perType[main] == null || KeepsBetter(item, score, perType[main], perTypeScore[main]))) {
                        perType[main] = item;
                        perTypeScore[main] = score;
                    }
                }
                if (best != null) keep.Add(best.Id);
                for (int t = 0; t < 8; t++) {
                    if (perType[t] != null) keep.Add(perType[t].Id);
                }
            }
            GearItem shield = null;
            for (int i = 0; i < items.Count; i++) {
                if (items[i].Kind != GearKind.Shield) continue;
                // Besides equipped ones, only one shield is kept, ranked by block power.
                if (shield == null || KeepsBetter(items[i], NonNegative(items[i].BlockPower), shield, NonNegative(shield.BlockPower))) shield = items[i];
            }
            if (shield != null) keep.Add(shield.Id);
            for (int i = 0; i < items.Count; i++) {
                GearItem item = items[i];
                // Audited kinds are armor, shields and non-tool weapons; tools, ammo and other
                // items are never listed.
                bool auditKind = ArmorSlot(item.Kind) >= 0 || item.Kind == GearKind.Shield || ((item.Kind == GearKind.OneHanded || item.Kind == GearKind.TwoHanded || item.Kind == GearKind.Bow) && !item.WorkTool);
                if (auditKind && !keep.Contains(item.Id)) ids.Add(item.Id);
            }
            return ids;
        }

        // Index of the largest finite, positive damage type among the first eight;
        // -1 when there is none.
        private static int MainDamageType(GearItem weapon) {
            float[] own = weapon.DamageByType;
            // Arrays of eight or more entries are read, and the ninth type is never the main one.
            if (own == null || own.Length < 8) return -1;
            int best = -1;
            float bestAmount = 0.0f;
            for (int i = 0; i < 8; i++) {
                // Strictly greater, so a later type with an equal amount does not displace an
                // earlier one.
                if (NonNegative(own[i]) > bestAmount) {
                    bestAmount = own[i];
                    best = i;
                }
            }
            return best;
        }

        // Tie order: higher value, then higher durability (broken counts as 0), then
        // currently equipped, then ordinal name order.
        private static bool KeepsBetter(GearItem a, float valueA, GearItem b, float valueB) {
            // Unlike Compare, durability outranks being equipped, and names order ascending
            // directly. Example: of two weapons scoring 21 with durability 0.9 and 0.5, the first
            // is kept.
            if (valueA != valueB) return valueA > valueB;
            float aDurability = a.Broken ? 0.0f : Clamp01(a.DurabilityFraction);
            float bDurability = b.Broken ? 0.0f : Clamp01(b.DurabilityFraction);
            if (aDurability != bDurability) return aDurability > bDurability;
            if (a.Equipped != b.Equipped) return a.Equipped;
            return string.CompareOrdinal(a.Name ?? "", b.Name ?? "") < 0;
        }

        /// <summary>
        /// Offense is the weapon's scaled offense. Value adds defense for melee and equals Offense
        /// for bows. WantRanged compares offenses, while swaps compare values.
        /// </summary>
        private sealed class Candidate {
            public GearItem Item;
            public float Offense;
            public float Value;
        }
    }
}
