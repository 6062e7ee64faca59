using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    // Expected damage of an attack against a creature's resistance modifiers, in vanilla damage type order.
    public static class WeaponResistanceRules
    {
        /// <summary>
        /// The order here is the slot order of every multiplier array and of the first eight damage
        /// slots in Expected. The names are also the keys looked up in the resistance data.
        /// </summary>
        public static readonly string[] DamageTypes =
        {
            "blunt", "slash", "pierce", "fire", "frost", "lightning", "poison", "spirit"
        };

        /// <summary>
        /// Must equal DamageTypes.Length. The loops index DamageTypes and multipliers by this
        /// count.
        /// </summary>
        public const int TypeCount = 8;

        // Vanilla HitData resistance modifiers. Immune and Ignore give zero, the rest multiply the hit.
        // An empty or absent value means Normal.
        public static bool TryMultiplier(string modifier, out float multiplier)
        {
            multiplier = 1f;
            // The match is exact and case-sensitive. Any other spelling falls to default and fails
            // the whole set in TryMultipliers.
            switch (modifier)
            {
                case null:
                case "":
                case "Normal":
                    return true;
                case "Resistant":
                    multiplier = 0.5f;
                    return true;
                case "VeryResistant":
                    multiplier = 0.25f;
                    return true;
                case "SlightlyResistant":
                    multiplier = 0.75f;
                    return true;
                case "Weak":
                    multiplier = 1.5f;
                    return true;
                case "VeryWeak":
                    multiplier = 2f;
                    return true;
                case "SlightlyWeak":
                    multiplier = 1.25f;
                    return true;
                case "Immune":
                case "Ignore":
                    // Immune and Ignore both give zero, so Expected drops that type entirely and
                    // Describe reports it as "immune to".
                    multiplier = 0f;
                    return true;
                default:
                    // The multiplier stays at its preset 1 here, but callers must go by the false
                    // return and not by the value.
                    return false;
            }
        }

        // Multipliers in DamageTypes order from the creature's resistance data. Missing or unparsable
        // resistance data returns false.
        public static bool TryMultipliers(IReadOnlyDictionary<string, string> resistance, out float[] multipliers)
        {
            multipliers = null;
            if (resistance == null) return false;
            // A fresh array per call, so a caller may keep or change the result.
            var result = new float[TypeCount];
            for (int i = 0; i < TypeCount; i++)
            {
                // A missing key leaves modifier null, and null counts as Normal, so absent types
                // give 1.
                resistance.TryGetValue(DamageTypes[i], out string modifier);
                // One unknown modifier fails the whole set, and multipliers stays null.
                if (!TryMultiplier(modifier, out result[i])) return false;
            }
            multipliers = result;
            return true;
        }

        public static bool TryMultipliers(CreatureTacticsProfile profile, out float[] multipliers)
        {
            multipliers = null;
            // A null profile fails like missing resistance data and leaves multipliers null.
            return profile != null && TryMultipliers(profile.Resistance, out multipliers);
        }

        // Expected single-target damage of an attack against a creature. damageByType has nine slots,
        // the eight DamageTypes and a ninth one that is never scaled. Non-positive, NaN and infinite
        // slots are skipped.
        public static float Expected(float[] damageByType, float[] multipliers)
        {
            // Any size mismatch yields 0 rather than a partial sum. Callers cannot tell it apart
            // from a harmless attack.
            if (damageByType == null || damageByType.Length != 9 || multipliers == null || multipliers.Length != TypeCount) return 0f;
            float total = 0f;
            for (int i = 0; i < 9; i++)
            {
                float value = damageByType[i];
                // Negative or broken slots add nothing, so they can neither lower nor poison the
                // total.
                if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0f) continue;
                // For example, pierce 30 against Weak (1.5) gives 45. Add a ninth slot of 5, which
                // is never scaled, and the total is 50.
                total += value * (i < TypeCount ? multipliers[i] : 1f);
            }
            return total;
        }

        // Short English note of the notable resistances; the normal ones are left out.
        public static string Describe(float[] multipliers)
        {
            if (multipliers == null || multipliers.Length != TypeCount) return "no resistance data";
            var notes = new List<string>(TypeCount);
            for (int i = 0; i < TypeCount; i++)
            {
                // Multipliers within 0.001 of 1 count as Normal and are not listed.
                if (Math.Abs(multipliers[i] - 1f) <= 0.001f) continue;
                // The checks run in this order: above 1 is weak, zero or below is immune, and
                // anything else between is "resists". For example, fire at 0.5 gives "resists fire
                // (x0.5)".
                notes.Add((multipliers[i] > 1f ? "weak to " : multipliers[i] <= 0f ? "immune to " : "resists ") + DamageTypes[i]
                          + " (x" + multipliers[i].ToString("0.##", CultureInfo.InvariantCulture) + ")");
            }
            // An all-normal set returns "no resistances", which differs from the "no resistance
            // data" returned for a bad array.
            return notes.Count == 0 ? "no resistances" : string.Join("; ", notes.ToArray());
        }
    }

    // Pure accounting for hands free crossbow reloading: the reload time comes from the item data and is
    // shortened by skill, and the stamina drain is spread over the charge. A record beyond
    // MaximumReloadSeconds is treated as unusable.
    public static class CrossbowRules
    {
        /// <summary>
        /// Compared ordinally against the weapon's ammo type in AmmoMatches.
        /// </summary>
        public const string BoltsAmmoType = "$ammo_bolts";
        public const string ArrowsAmmoType = "$ammo_arrows";

        // At full skill the charge takes this share of the recorded time.
        public const float SkillTimeFactor = 0.5f;

        // Short pause after a finished reload before the machine takes another tick.
        public const float PauseAfterReload = 0.3f;

        /// <summary>
        /// Seconds of consecutive non-paying ticks before Tick drops the charge.
        /// </summary>
        public const float MaximumStallSeconds = 3f;
        /// <summary>
        /// The upper bound shared by ReloadSeconds, Supports and MayStart. A record above it is
        /// refused everywhere alike.
        /// </summary>
        public const float MaximumReloadSeconds = 30f;

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static float Clamp01(float value)
        {
            // NaN and infinity clamp to 0, so a broken skill value gives the slowest reload, not
            // the fastest.
            return Finite(value) ? Math.Max(0f, Math.Min(1f, value)) : 0f;
        }

        // Seconds of the charge for a level 0..1 crossbow skill: from the full record down to half of it.
        // Returns 0 for NaN, an infinite or non-positive record and for anything beyond MaximumReloadSeconds;
        // a caller must then not start a reload.
        public static float ReloadSeconds(float reloadTime, float skill)
        {
            // A zero result is the refusal signal. Begin checks for it and will not start.
            if (!Finite(reloadTime) || reloadTime <= 0f || reloadTime > MaximumReloadSeconds) return 0f;
            float level = Clamp01(skill);
            float fastest = reloadTime * SkillTimeFactor;
            // Linear between the full record at skill 0 and half of it at skill 1. For example, a
            // 4 s record at skill 0.5 gives 4 + (2 - 4) * 0.5 = 3 s.
            return reloadTime + (fastest - reloadTime) * level;
        }

        // Stamina spent on such a charge at the given drain per second.
        public static float ReloadStamina(float drainPerSecond, float seconds)
        {
            if (!Finite(drainPerSecond) || !Finite(seconds) || drainPerSecond <= 0f || seconds <= 0f) return 0f;
            // For example, 10 per second over 3 s costs 30. Bad or non-positive input costs 0
            // rather than failing.
            return drainPerSecond * seconds;
        }

        // A weapon the machine may take over: a reload weapon without eitr cost and with a usable reload time.
        public static bool Supports(bool requiresReload, float reloadEitrDrain, float reloadTime)
        {
            // Mirrors the first three refusals of MayStart, so both agree on which weapons the
            // machine may take over.
            return requiresReload && Finite(reloadEitrDrain) && reloadEitrDrain <= 0f
                   && Finite(reloadTime) && reloadTime > 0f && reloadTime <= MaximumReloadSeconds;
        }

        // The ammo type must match exactly; an empty weapon ammo type matches nothing.
        public static bool AmmoMatches(string weaponAmmoType, string ammoType)
        {
            return !string.IsNullOrEmpty(weaponAmmoType)
                && string.Equals(weaponAmmoType, ammoType, StringComparison.Ordinal);
        }

        // Whether the machine may go on: a weapon without ammunition counts as having it, otherwise the
        // matching item has to be there.
        public static bool MayUse(string weaponAmmoType, int matchingAmmoCount)
        {
            // A matchingAmmoCount of zero or less blocks only weapons that name an ammo type.
            return string.IsNullOrEmpty(weaponAmmoType) || matchingAmmoCount > 0;
        }

        // Stamina for the reload plus a reserve (15%..50% of max, 20% when unusable, at least 8); neither
        // non-finite input nor a negative cost passes.
        public static bool CanAfford(float stamina, float maxStamina, float reserveFraction, float totalCost)
        {
            if (!Finite(stamina) || !Finite(maxStamina) || !Finite(totalCost)) return false;
            if (totalCost < 0f || maxStamina <= 0f) return false;
            // A NaN or infinite fraction falls back to 0.2. Other values are clamped to 0.15..0.5.
            float fraction = Finite(reserveFraction) ? Math.Max(0.15f, Math.Min(0.5f, reserveFraction)) : 0.2f;
            // For example, max 100, fraction 0.2 and cost 30 give a reserve of max(8, 20) = 20, so
            // the check needs 50.1. With max 30 the reserve floor of 8 wins over 6.
            return stamina >= totalCost + Math.Max(8f, maxStamina * fraction) + 0.1f;
        }

        // The reasons to refuse a start, in a fixed order; None means the start may go on.
        public static CrossbowRefusal MayStart(bool requiresReload, float reloadEitrDrain, float reloadTime,
                                               int ammoCount, bool broken, bool busy,
                                               float stamina, float maxStamina, float reserveFraction, float totalCost)
        {
            // Only the first failing reason is reported. Weapon data are checked before broken,
            // ammo, busy and stamina, so reordering changes the reported reason.
            if (!requiresReload) return CrossbowRefusal.NotReloadWeapon;
            if (!Finite(reloadEitrDrain) || reloadEitrDrain > 0f) return CrossbowRefusal.EitrReload;
            if (!Finite(reloadTime) || reloadTime <= 0f || reloadTime > MaximumReloadSeconds) return CrossbowRefusal.BadNumbers;
            if (broken) return CrossbowRefusal.Broken;
            if (ammoCount <= 0) return CrossbowRefusal.NoAmmo;
            if (busy) return CrossbowRefusal.Busy;
            if (!CanAfford(stamina, maxStamina, reserveFraction, totalCost)) return CrossbowRefusal.NoStamina;
            return CrossbowRefusal.None;
        }

        public static string RefusalText(CrossbowRefusal refusal)
        {
            switch (refusal)
            {
                case CrossbowRefusal.NotReloadWeapon: return "the weapon needs no reload";
                case CrossbowRefusal.EitrReload: return "the reload costs eitr (not supported)";
                case CrossbowRefusal.NoAmmo: return "no matching bolts";
                case CrossbowRefusal.NoStamina: return "not enough stamina for the reload and the defence reserve";
                case CrossbowRefusal.Busy: return "busy (attack, block, dodge or swim)";
                case CrossbowRefusal.Broken: return "the crossbow is broken";
                case CrossbowRefusal.BadNumbers: return "the reload numbers are not usable";
                // None and any unlisted value give an empty text.
                default: return "";
            }
        }
    }

    // Result of one tick of the reload machine: how much stamina to spend, whether the reload just
    // completed, whether the charge had to be dropped, and whether the clock actually advanced.
    public readonly struct CrossbowTickResult
    {
        public float StaminaToSpend { get; }
        public bool Completed { get; }
        public bool Cancelled { get; }
        public bool Progressed { get; }

        public CrossbowTickResult(float stamina, bool completed, bool cancelled, bool progressed)
        {
            StaminaToSpend = stamina;
            Completed = completed;
            Cancelled = cancelled;
            Progressed = progressed;
        }
    }

    // The companion's own crossbow charge, advanced tick by tick; ticks outside (0, 1] seconds are ignored.
    public sealed class CrossbowReloadMachine
    {
        public CrossbowPhase Phase { get; private set; }
        /// <summary>
        /// -1 marks no charge. Reset restores it, so IsLoadedFor is false for every item id after a
        /// shot or a cancel.
        /// </summary>
        public int ItemId { get; private set; } = -1;
        public float Elapsed { get; private set; }
        public float Duration { get; private set; }
        public float DrainPerSecond { get; private set; }
        public float Pause { get; private set; }
        public float Stalled { get; private set; }

        public int Reloads { get; private set; }
        public int Shots { get; private set; }
        public int Cancels { get; private set; }
        public float StaminaSpent { get; private set; }

        public string State
        {
            get
            {
                switch (Phase)
                {
                    case CrossbowPhase.Idle: return "idle";
                    case CrossbowPhase.Loading: return "loading";
                    default: return "loaded";
                }
            }
        }

        public bool IsLoadedFor(int itemId) { return Phase == CrossbowPhase.Loaded && ItemId == itemId; }
        public bool PauseActive { get { return Pause > 0f; } }

        // Starts a new charge; false when one already runs, on a pause, or when the data are not usable.
        public bool Begin(int itemId, float reloadTime, float skill, float drainPerSecond)
        {
            // Begin is refused while a charge is loading or loaded, and for the PauseAfterReload
            // span after a completed one.
            if (Phase != CrossbowPhase.Idle || Pause > 0f) return false;
            float duration = CrossbowRules.ReloadSeconds(reloadTime, skill);
            // The !(>= 0) form also rejects NaN. A zero drain is allowed and gives a free reload.
            if (duration <= 0f || !(drainPerSecond >= 0f) || float.IsInfinity(drainPerSecond)) return false;
            Phase = CrossbowPhase.Loading;
            ItemId = itemId;
            Elapsed = 0f;
            Duration = duration;
            DrainPerSecond = drainPerSecond;
            // Elapsed, Duration and Stalled restart, but DrainPerSecond and the counters carry
            // over from earlier charges.
            Stalled = 0f;
            return true;
        }

        // One tick. An attack or another busy state holds the charge. Without stamina the charge stalls,
        // and after MaximumStallSeconds of stalling it is dropped.
        public CrossbowTickResult Tick(float dt, bool inAttack, bool busy, bool canPay)
        {
            // A tick that is zero, negative, NaN, infinite or longer than 1 s changes nothing at
            // all: no pause, progress or stall.
            if (!(dt > 0f) || float.IsInfinity(dt) || dt > 1f) return new CrossbowTickResult(0f, false, false, false);
            if (Pause > 0f)
            {
                // The pause drains in any phase, and the tick that drains it does nothing else,
                // even if part of dt is left over.
                Pause = Math.Max(0f, Pause - dt);
                return new CrossbowTickResult(0f, false, false, false);
            }
            if (Phase != CrossbowPhase.Loading) return new CrossbowTickResult(0f, false, false, false);

            // A held charge neither progresses nor counts toward the stall limit.
            if (inAttack || busy) return new CrossbowTickResult(0f, false, false, false);

            if (!canPay)
            {
                // Stalling accumulates only across non-paying ticks. One paying tick resets it.
                // For example, 0.1 s ticks cancel after 30 such ticks in a row.
                Stalled += dt;
                if (Stalled >= CrossbowRules.MaximumStallSeconds)
                {
                    // Phase is still Loading here, so Reset counts this as one of Cancels.
                    Cancel();
                    return new CrossbowTickResult(0f, false, true, false);
                }
                return new CrossbowTickResult(0f, false, false, false);
            }

            Stalled = 0f;
            // The caller is expected to spend exactly this amount. StaminaSpent records it whether
            // or not the caller manages to pay.
            float spend = DrainPerSecond * dt;
            StaminaSpent += spend;
            Elapsed += dt;
            // The check is strict, so Elapsed equal to Duration still needs one more paying tick.
            // The finishing tick is charged in full.
            if (Elapsed > Duration)
            {
                Phase = CrossbowPhase.Loaded;
                // The pause starts while Loaded, so Tick only drains it until NoteShot or Reset.
                Pause = CrossbowRules.PauseAfterReload;
                Reloads++;
                return new CrossbowTickResult(spend, true, false, true);
            }
            return new CrossbowTickResult(spend, false, false, true);
        }

        // Counts a shot fired from a loaded charge, then drops the charge.
        public void NoteShot()
        {
            // Only a shot from a loaded charge counts. A shot while loading drops the charge
            // through Reset and counts as a cancel.
            if (Phase == CrossbowPhase.Loaded) Shots++;
            Reset();
        }

        // Drops any charge; a charge still loading counts as cancelled. The pause and the counters stay.
        public void Reset()
        {
            // Cancels is counted before Phase is cleared. Reversing these lines would count
            // nothing.
            if (Phase == CrossbowPhase.Loading) Cancels++;
            Phase = CrossbowPhase.Idle;
            ItemId = -1;
            Elapsed = 0f;
            Duration = 0f;
            Stalled = 0f;
        }

        public void Cancel()
        {
            Reset();
        }
    }
}
