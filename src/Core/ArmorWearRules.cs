using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Facts about one armor piece. No item reference; no engine dependency.
    public readonly struct ArmorPieceFacts
    {
        // Build one piece fact from already-observed armor and durability.
        public ArmorPieceFacts(
            ArmorSlot slot,
            float armor,
            float durability,
            float maxDurability,
            bool usesDurability)
        {
            Slot = slot;
            Armor = armor;
            Durability = durability;
            MaxDurability = maxDurability;
            UsesDurability = usesDurability;
        }

        // Item family (Chest, Legs, Head or Shoulder).
        public ArmorSlot Slot { get; }

        // Armor value of the piece.
        public float Armor { get; }

        // Current durability.
        public float Durability { get; }

        // Durability limit.
        public float MaxDurability { get; }

        // True for armor with a durability model.
        public bool UsesDurability { get; }

        // True for a piece at zero durability or lower.
        public bool Broken => UsesDurability
            && ArmorWearRules.Finite(Durability)
            && Durability <= 0f;

        // False when durability is NaN, infinite or negative.
        public bool ValidDurability => !UsesDurability
            || (ArmorWearRules.Finite(Durability) && Durability >= 0f);

        // True only when the piece can currently protect.
        public bool Protects => !Broken && ValidDurability;

        // Contribution to the player's total: zero when the piece is not protecting.
        public float EffectiveArmor => Protects
            && ArmorWearRules.Finite(Armor) && Armor > 0f
            ? Armor : 0f;

        // Fraction of maximum durability; full when no durability model exists.
        public float Fraction => UsesDurability
            && ArmorWearRules.Finite(Durability)
            && ArmorWearRules.Finite(MaxDurability) && MaxDurability > 0f
            ? Math.Max(0f, Math.Min(1f, Durability / MaxDurability))
            : 1f;
    }

    // What a hit did. Plan returns one of these so the caller can
    // describe the real durability change instead of recomputing it.
    public readonly struct ArmorWearOutcome
    {
        // Build one outcome.
        public ArmorWearOutcome(
            ArmorWearReason reason,
            int index = -1,
            ArmorSlot slot = ArmorSlot.Chest,
            float damage = 0f,
            float before = 0f,
            float after = 0f)
        {
            Reason = reason;
            Index = index;
            Slot = slot;
            Damage = damage;
            Before = before;
            After = after;
        }

        // Planning outcome category.
        public ArmorWearReason Reason { get; }

        // Index of the chosen piece in the input list (-1 when no piece exists).
        public int Index { get; }

        // Item family of the chosen piece.
        public ArmorSlot Slot { get; }

        // Damage the hit dealt.
        public float Damage { get; }

        // Durability before the hit.
        public float Before { get; }

        // Durability after the hit.
        public float After { get; }

        // True only when a real durability change is planned.
        public bool Applied => Reason == ArmorWearReason.Worn;

        // True when the hit took this piece to zero or below.
        public bool Broke => Applied && After <= 0f && Before > 0f;

        // One-line proof string: reason, slot, durability before/after, damage.
        public override string ToString()
        {
            // Reasons that are not applied print only their name. Broke needs Before > 0, so
            // wearing an already broken piece (0 -> 0) is Applied but not "broke".
            return Reason.ToString()
                + (Applied
                    ? ": " + Slot + " " + ArmorWearRules.F1(Before) + " -> "
                        + ArmorWearRules.F1(After) + " (damage "
                        + ArmorWearRules.F1(Damage)
                        + (Broke ? ", broke" : "") + ")"
                    : "");
        }
    }

    // How the player's equipped pieces stand against the next hit. Built by
    // ArmorWearRules.Assess from the same pieces and wear the hit plans
    // with, so the number and its label cannot drift apart.
    public readonly struct ArmorCondition
    {
        // Build from assessed counts and resulting armor values.
        public ArmorCondition(
            int equipped,
            int intact,
            int broken,
            int atRisk,
            float armor,
            float armorAfterWorstBreak,
            float lowestFraction,
            int weakestSurvivesHits)
        {
            Equipped = equipped;
            Intact = intact;
            Broken = broken;
            AtRisk = atRisk;
            Armor = armor;
            ArmorAfterWorstBreak = armorAfterWorstBreak;
            LowestFraction = lowestFraction;
            WeakestSurvivesHits = weakestSurvivesHits;
        }

        // Pieces assessed.
        public int Equipped { get; }

        // Pieces still protecting.
        public int Intact { get; }

        // Pieces at zero durability; armor from them = 0.
        public int Broken { get; }

        // Pieces the next hit could break.
        public int AtRisk { get; }

        // Effective armor the player has right now.
        public float Armor { get; }

        // Effective armor once the next hit takes out the strongest at-risk piece.
        public float ArmorAfterWorstBreak { get; }

        // Fraction (0..1) of the most worn piece; 0 for a piece that does not protect.
        public float LowestFraction { get; }

        // Hits the weakest durability piece would take (int.MaxValue when
        // none wears).
        public int WeakestSurvivesHits { get; }

        // True when any piece is broken or at risk.
        public bool Changes => AtRisk > 0 || Broken > 0;

        // Human-readable one liner: counts first, then what the next hit
        // would cost.
        public string Describe()
        {
            if (Equipped == 0)
            {
                return "armor=0.0 (nothing equipped)";
            }

            // Math.Round rounds halves to even, so a LowestFraction of 0.125 prints "12%". Intact
            // plus Broken can be less than Equipped, because pieces with invalid durability count
            // in neither.
            string s = "armor=" + ArmorWearRules.F1(Armor)
                + " (" + Intact + "/" + Equipped + " protect"
                + (Broken > 0 ? ", " + Broken + " broken" : "")
                + ", lowest " + ((int)Math.Round(LowestFraction * 100f))
                    .ToString(CultureInfo.InvariantCulture)
                + "%)";
            if (AtRisk > 0)
            {
                // The armor shown here subtracts only the strongest at-risk piece, not all of
                // them.
                s += "; next hit may break " + AtRisk + " piece(s), armor then "
                    + ArmorWearRules.F1(ArmorAfterWorstBreak);
            }

            return s;
        }
    }

    // Pure, deterministic armor durability planning for braced damage.
    //
    // No engine types; every decision is a function of (pieces, physical,
    // elemental, roll). The only nondeterminism is the injected roll function.
    public static class ArmorWearRules
    {
        // Native armor slots: chest, legs, head and shoulder.
        public const int NativeSlots = 4;

        public const int MaximumPending = 8;

        // Extreme but finite safety ceiling; practical totals are far lower.
        public const float MaximumCharge = 1e6f;

        // True only for a finite non-NaN value (non-negative is checked at call sites).
        internal static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        // Invariant one-decimal number.
        internal static string F1(float value)
        {
            return value.ToString("0.0", CultureInfo.InvariantCulture);
        }

        // Physical + elemental damage onto the piece; 0 for invalid or
        // oversized input.
        public static float WearDamage(float physical, float elemental)
        {
            bool valid = Finite(physical) && Finite(elemental)
                && physical >= 0f && elemental >= 0f;
            if (!valid)
            {
                return 0f;
            }

            float total = physical + elemental;
            // Two finite charges can sum to infinity (3e38 + 3e38). That sum, and any total over
            // MaximumCharge, wears nothing.
            return Finite(total) && total <= MaximumCharge
                ? total
                : 0f;
        }

        // Public rule form: both charges finite, non-negative and in
        // the same finite limit used by WearDamage.
        public static bool ValidDamage(
            float physical,
            float elemental)
        {
            // Plan tests this first, so such damage is reported as InvalidDamage rather than
            // wearing 0.
            return Finite(physical) && Finite(elemental)
                && physical >= 0f && elemental >= 0f
                && Finite(physical + elemental)
                && physical + elemental <= MaximumCharge;
        }

        // Subtract damage from durability, floored at zero (zero = broken).
        public static float Wear(float durability, float damage)
        {
            // Invalid durability is returned unchanged. Plan filters those pieces out before it
            // wears anything.
            if (!Finite(durability) || durability < 0f)
            {
                return durability;
            }

            return !Finite(damage) || damage <= 0f
                ? durability
                : Math.Max(0f, durability - damage);
        }

        // Hits of exactly this damage needed to take the piece to zero or below.
        public static int HitsUntilBroken(float durability, float damagePerHit)
        {
            if (!Finite(durability) || durability <= 0f)
            {
                return 0;
            }

            if (!Finite(damagePerHit) || damagePerHit <= 0f)
            {
                return int.MaxValue;
            }

            // For durability 100 and damage 30, ceil(3.33) = 4 hits. A float quotient can overflow
            // to infinity, and the >= test caps that, and any count past int range, at
            // int.MaxValue.
            double hits = Math.Ceiling(durability / damagePerHit);
            return hits >= int.MaxValue ? int.MaxValue : (int)hits;
        }

        // Plan one hit's wear from a snapshot of equipped pieces.
        public static ArmorWearOutcome Plan(
            IReadOnlyList<ArmorPieceFacts> pieces,
            float physical,
            float elemental,
            Func<int, int> roll)
        {
            if (!ValidDamage(physical, elemental))
            {
                return new ArmorWearOutcome(
                    ArmorWearReason.InvalidDamage);
            }

            if (pieces == null || pieces.Count == 0)
            {
                return new ArmorWearOutcome(ArmorWearReason.NoArmorWorn);
            }

            float damage = physical + elemental;
            if (damage <= 0f)
            {
                return new ArmorWearOutcome(ArmorWearReason.NoDamage);
            }

            // The roll is drawn only after the invalid-damage, empty and zero-damage checks, so
            // those hits never advance an injected random sequence. It must return 0..Count-1.
            int draw = roll.Invoke(pieces.Count);
            if (draw < 0 || draw >= pieces.Count)
            {
                return new ArmorWearOutcome(ArmorWearReason.InvalidRoll);
            }

            ArmorPieceFacts chosen = pieces[draw];
            // The draw covers all pieces, including ones without durability, so such a piece
            // absorbs the hit with nothing worn. The chance is per piece, not per wearing piece.
            if (!chosen.UsesDurability)
            {
                // A piece without durability never wears.
                return new ArmorWearOutcome(
                    ArmorWearReason.NoDamage,
                    draw,
                    chosen.Slot,
                    damage,
                    chosen.Durability,
                    chosen.Durability);
            }

            if (!chosen.ValidDurability)
            {
                return new ArmorWearOutcome(
                    ArmorWearReason.InvalidPiece,
                    draw,
                    chosen.Slot,
                    damage,
                    chosen.Durability,
                    chosen.Durability);
            }

            // A broken piece at 0 can still be drawn, and it reports Worn with 0 -> 0.
            return new ArmorWearOutcome(
                ArmorWearReason.Worn,
                draw,
                chosen.Slot,
                damage,
                chosen.Durability,
                Wear(chosen.Durability, damage));
        }

        // Total armor value from pieces that are currently protecting.
        public static float EffectiveArmor(
            IReadOnlyList<ArmorPieceFacts> pieces)
        {
            float total = 0f;
            if (pieces != null)
            {
                for (int i = 0; i < pieces.Count; i++)
                {
                    total += pieces[i].EffectiveArmor;
                }
            }

            // This zeroes a sum that overflowed.
            return Finite(total) && total > 0f ? total : 0f;
        }

        // "What does my armor mean right now, and what does the next hit
        // change?" Pessimistic by design: any piece whose durability the
        // next hit's wear would reach counts as at risk.
        public static ArmorCondition Assess(
            IReadOnlyList<ArmorPieceFacts> pieces,
            float nextHitWear)
        {
            if (pieces == null || pieces.Count == 0)
            {
                // For an empty list, lowest is 1 and weakest is int.MaxValue, so Changes is false.
                return new ArmorCondition(0, 0, 0, 0, 0f, 0f, 1f, int.MaxValue);
            }

            float next = Finite(nextHitWear) && nextHitWear > 0f
                ? nextHitWear
                : 0f;
            int intact = 0;
            int broken = 0;
            int atRisk = 0;
            int weakest = int.MaxValue;
            float armor = 0f;
            float worstPiece = 0f;
            float lowest = 1f;
            for (int i = 0; i < pieces.Count; i++)
            {
                ArmorPieceFacts piece = pieces[i];
                // Broken and invalid pieces pull the lowest fraction down to 0.
                lowest = Math.Min(lowest, piece.Protects ? piece.Fraction : 0f);
                if (piece.Broken)
                {
                    broken++;
                    continue;
                }

                if (!piece.ValidDurability)
                {
                    continue;
                }

                intact++;
                armor += piece.EffectiveArmor;
                // A piece without a durability model, or one facing no wear, is intact and never
                // at risk.
                if (!piece.UsesDurability || next <= 0f)
                {
                    continue;
                }

                weakest = Math.Min(
                    weakest,
                    ArmorWearRules.HitsUntilBroken(
                        piece.Durability,
                        next));
                // With <=, a piece whose durability equals the wear is at risk. For armor 10 at
                // durability 5 and armor 8 at durability 3 with wear 5, both are at risk: armor is
                // 18, armor after the worst break is 8, and the weakest survives 1 hit.
                if (piece.Durability <= next)
                {
                    atRisk++;
                    worstPiece = Math.Max(worstPiece, piece.EffectiveArmor);
                }
            }

            armor = Finite(armor) && armor > 0f ? armor : 0f;
            return new ArmorCondition(
                pieces.Count,
                intact,
                broken,
                atRisk,
                armor,
                Math.Max(0f, armor - worstPiece),
                lowest,
                weakest);
        }
    }
}
