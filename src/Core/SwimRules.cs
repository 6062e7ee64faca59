using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Whether the companion may swim, and how far. Pure: every
    /// distance in meters, every stamina in Valheim's units, times
    /// in seconds. The binding fills SwimFacts from the game.
    /// </summary>
    public static class SwimRules
    {
        /// <summary>Beyond this to the commander, the companion does not start
        /// swimming out to her.</summary>
        public const float FollowStartMeters = 4.5f;

        /// <summary>The follow-swim hold: near stops the swim where the
        /// commander meets her, far starts it again; between the two
        /// the current swim holds.</summary>
        public const float HoldNear = 2f;

        /// <summary>The follow-swim hold, far side: see HoldNear.</summary>
        public const float HoldFar = 3.5f;

        /// <summary>A follow-swim never opens onto a seafloor deeper than
        /// this: meters down, never a Y.</summary>
        public const float DeepSeaFloor = 8f;

        /// <summary>Where dry ground still counts as her own way into the
        /// shallow: a deeper floor is not open sea while
        /// the nearest ground ashore is within this many meters.</summary>
        public const float MaxShoreMeters = 25f;

        /// <summary>A sea serpent's own radius (11.3): a follow-swim
        /// never goes within this of a live one.</summary>
        public const float SerpentRadius = 70f;

        /// <summary>The ceiling of a follow-swim.</summary>
        public const float MaxFollowSwimSeconds = 120f;

        /// <summary>Turned back at this fraction of a full stamina bar; the
        /// swim's 30% Fatigued floor sits under it (11.5).</summary>
        public const float EscapeFraction = 0.25f;

        /// <summary>A swim that moved less than StallMeters in this long is
        /// stuck (11.5): a crossing only, never immobile bobbing.</summary>
        public const float StallSeconds = 3f;

        /// <summary>See StallSeconds.</summary>
        public const float StallMeters = 0.4f;

        public const float BankWaitFootingMeters = 30f;

        public const float ClimbOutSeconds = 20f;

        /// <summary>Within this of the commander no climb-out is
        /// needed.</summary>
        public const float ClimbOutStopMeters = 1.5f;

        private static bool Finite(float v)
            => !float.IsNaN(v) && !float.IsInfinity(v);

        /// <summary>The stamina the companion swims away each second:
        /// the swim drain plus the encumbered drain while she is
        /// encumbered. A non-finite or negative swim drain gives
        /// NaN.</summary>
        public static float PlanDrain(float swimDrain, bool encumbered,
                                      float encumberedDrain)
        {
            // The encumbered drain is added only when it is finite and positive. Example: 5 plus 2
            // encumbered gives 7 a second.
            return Finite(swimDrain) && swimDrain >= 0f
                ? swimDrain + (encumbered && Finite(encumberedDrain)
                               && encumberedDrain > 0f ? encumberedDrain : 0f)
                : float.NaN;
        }

        /// <summary>The seafloor the binding measured is too deep to swim:
        /// in an ocean, deeper than DeepSeaFloor or
        /// unmeasured, unless the nearest dry way is within
        /// MaxShoreMeters. Inland water is never open sea.</summary>
        public static bool DeepSea(bool ocean, float floorDepth,
                                   float shoreMeters)
        {
            // Example: an ocean floor of 12 m is open sea with the shore 30 m away, but not with
            // the shore 20 m away. An unmeasured floor counts as deep.
            return ocean && (!Finite(floorDepth) || floorDepth > DeepSeaFloor)
                && !(Finite(shoreMeters) && shoreMeters <= MaxShoreMeters);
        }

        /// <summary>How far a follow-swim meets the commander:
        /// the gap plus the commander's distance ashore, up to
        /// MaxShoreMeters; an unknown shore counts the full
        /// MaxShoreMeters.</summary>
        public static float FollowSwimMeters(float toCommander,
                                             float commanderShore)
        {
            // Example: a gap of 6 with an unknown shore or a shore of 40 gives 31. A gap of 6 with
            // a shore of 5 gives 11.
            return Finite(toCommander) && toCommander >= 0f
                ? toCommander + (Finite(commanderShore) && commanderShore >= 0f
                    ? Math.Min(commanderShore, MaxShoreMeters)
                    : MaxShoreMeters) : float.NaN;
        }

        /// <summary>Decide the companion's next water move from the facts.</summary>
        public static SwimDecision Decide(in SwimFacts f)
        {
            var d = new SwimDecision
            {
                DrainPerSecond = PlanDrain(f.SwimDrainPerSecond, f.Encumbered,
                                           f.EncumberedDrainPerSecond)
            };
            // Unreadable numbers are judged first, so they win over CannotSwim and every danger
            // verdict.
            if (!Finite(f.SwimMeters) || !Finite(f.SwimSpeed)
                || !Finite(f.Stamina) || !Finite(f.MaxStamina)
                || !Finite(d.DrainPerSecond)
                || f.MaxStamina <= 0f || f.Stamina < 0f || f.SwimMeters < 0f)
            {
                d.Verdict = SwimVerdict.NotFinite;
                return d;
            }
            if (!f.CanSwim || f.SwimSpeed <= 0f)
            {
                d.Verdict = SwimVerdict.CannotSwim;
                return d;
            }
            if (f.Danger)
            {
                d.Verdict = SwimVerdict.Danger;
                return d;
            }
            if (f.SerpentNear)
            {
                d.Verdict = SwimVerdict.Serpent;
                return d;
            }
            if (DeepSea(f.OceanBiome, f.FloorDepth, f.ShoreMeters))
            {
                d.Verdict = SwimVerdict.DeepSea;
                return d;
            }
            // The bank test and the travel cost come from the one
            // water-crossing rule the walk path shares.
            WaterCrossDecision cross;
            var cin = new WaterCrossInput
            {
                SwimMeters = f.SwimMeters,
                SwimSpeed = f.SwimSpeed,
                Stamina = f.Stamina,
                MaxStamina = f.MaxStamina,
                SwimDrainPerSecond = d.DrainPerSecond
            };
            cross = MovementWaterRules.Decide(cin);
            d.SwimSeconds = cross.SwimSeconds;
            d.RequiredStamina = cross.RequiredStamina;
            d.ReleaseStamina = cross.ReleaseStamina;
            // A crossing verdict not listed here is reported as NotFinite.
            switch (cross.Verdict)
            {
                case WaterCrossVerdict.NoWater: d.Verdict = SwimVerdict.None; break;
                case WaterCrossVerdict.Swim: d.Verdict = SwimVerdict.Swim; break;
                case WaterCrossVerdict.WaitForStamina: d.Verdict = SwimVerdict.WaitOnBank; break;
                case WaterCrossVerdict.TooFar: d.Verdict = SwimVerdict.TooFar; break;
                default: d.Verdict = SwimVerdict.NotFinite; break;
            }
            return d;
        }

        /// <summary>The verdicts that leave her waiting on the bank: a
        /// stamina wait, a swim too far, open sea and a serpent
        /// near.</summary>
        public static bool WaitsOnBank(SwimVerdict v)
        {
            // Danger, CannotSwim and NotFinite are not bank waits.
            return v == SwimVerdict.WaitOnBank || v == SwimVerdict.TooFar
                   || v == SwimVerdict.DeepSea || v == SwimVerdict.Serpent;
        }

        /// <summary>The dry sample the way in runs off: the
        /// last dry sample before the first water sample. -1 when there
        /// is none or the input does not hold.</summary>
        public static int BankWaitIndex(float[] depths, int count,
                                        int firstEntry)
        {
            if (depths == null || count <= 0 || count > depths.Length
                || firstEntry <= 0 || firstEntry >= count)
            {
                return -1;
            }
            // Walks back from the sample before the first water. A depth of 0.05 m or less counts
            // as dry, and NaN samples are skipped. Example: [0, 0.02, 0.3] with entry 2 gives 1.
            for (int i = firstEntry - 1; i >= 0; i--)
            {
                if (MovementWaterRules.Finite(depths[i])
                    && depths[i] <= 0.05f)
                {
                    return i;
                }
            }
            return -1;
        }

        public enum TurnBackReason
        {
            None, Serpent, Danger, DeepSea, Stamina, Time
        }

        /// <summary>A swim start with no entry sample is held back with the
        /// verdict of its turn-back reason.</summary>
        public static SwimVerdict NoEntryHold(SwimVerdict decided, bool noEntry,
                                              SwimRules.TurnBackReason reason)
        {
            // Only a Swim verdict is held back. Any other decided verdict passes through
            // unchanged.
            if (!noEntry || decided != SwimVerdict.Swim)
            {
                return decided;
            }
            // A merged refusal is still a reason: the logs carry it like
            // any other denial.
            switch (reason)
            {
                case SwimRules.TurnBackReason.Serpent: return SwimVerdict.Serpent;
                case SwimRules.TurnBackReason.DeepSea: return SwimVerdict.DeepSea;
                case SwimRules.TurnBackReason.Time: return SwimVerdict.TooFar;
                // Danger, Stamina and None all become WaitOnBank.
                default: return SwimVerdict.WaitOnBank;
            }
        }

        /// <summary>Whether she climbs out of the water toward a dry
        /// commander within reach.</summary>
        public static bool ClimbOn(bool inWindow, bool inWater,
                                   bool swimming, bool onGround,
                                   bool commanderDry,
                                   float toCommander)
        {
            // Climbing out happens only when the distance is in (1.5, 4.5]. Nearer than that, no
            // climb is needed; farther, the follow-swim rules apply.
            return (inWindow && inWater && !swimming && onGround && commanderDry
                    && Finite(toCommander)
                    && toCommander > ClimbOutStopMeters
                    && toCommander <= FollowStartMeters);
        }

        /// <summary>Whether the follow-swim holds, per the hysteresis above.
        /// A non-finite distance stops it.</summary>
        public static bool SwimOn(bool swimming, float distance)
        {
            // Example: while swimming, 2.5 m keeps the swim going. While not swimming, 3 m does
            // not start one.
            return Finite(distance)
                   && (swimming ? distance > HoldNear
                                : distance > HoldFar);
        }

        /// <summary>The distance the stamina test runs on: a
        /// banked crossing's own distance when one was measured,
        /// else the one the caller knew, else NaN.</summary>
        public static float StaminaTestMeters(float bankMeters, float knownMeters)
        {
            return Finite(bankMeters) && bankMeters >= 0f ? bankMeters
                 : Finite(knownMeters) && knownMeters >= 0f ? knownMeters
                 : float.NaN;
        }

        /// <summary>Whether stamina mandates a turn-back:
        /// unreadable input, stamina below the escape fraction, or too
        /// little for the swim plus a reserve.</summary>
        public static bool MustTurnBack(float bankMeters, float swimSpeed, float stamina,
                                        float maxStamina, float drainPerSecond,
                                        float knownMeters = float.NaN)
        {
            if (!Finite(swimSpeed) || !Finite(stamina) || !Finite(maxStamina)
                || !Finite(drainPerSecond)
                || maxStamina <= 0f || drainPerSecond < 0f)
            {
                return true;
            }
            // Example: with a maximum of 150, stamina below 37.5 turns her back whatever the
            // distance.
            if (stamina < EscapeFraction * maxStamina)
            {
                return true;
            }
            float meters = StaminaTestMeters(bankMeters, knownMeters);
            if (!Finite(meters))
            {
                // An unknown distance passes once the escape fraction is met.
                return false;
            }
            // Speed is floored at 0.5, and 30% is added as slack. Example: 20 m at speed 2 gives
            // 13 s; at a drain of 5 that is 65, plus a reserve of 45 out of 150, so she needs more
            // than 110.
            float seconds = meters
                / Math.Max(0.5f, swimSpeed)
                * 1.3f;
            float spend = seconds * drainPerSecond;
            return stamina
                <= spend + 0.3f * maxStamina;
        }

        /// <summary>Whether the swim must stop now, and why, in priority order.</summary>
        public static TurnBackReason TurnBack(bool serpent, bool danger,
                                              bool commanderInOpenSea, bool staminaShort,
                                              float swimSeconds)
        {
            if (serpent) return TurnBackReason.Serpent;
            if (danger) return TurnBackReason.Danger;
            if (commanderInOpenSea) return TurnBackReason.DeepSea;
            if (staminaShort) return TurnBackReason.Stamina;
            // An unreadable swim time counts as over the 120 s ceiling.
            return !Finite(swimSeconds) || swimSeconds > MaxFollowSwimSeconds
                ? TurnBackReason.Time : TurnBackReason.None;
        }

        /// <summary>Whether the caller measured a swim that moved too little.
        /// </summary>
        public static bool Stalled(float movedMeters, float seconds, bool meantToSwim)
        {
            // Needs at least 3 s measured. Example: 0.3 m moved in 3 s is stalled.
            return meantToSwim && Finite(movedMeters) && Finite(seconds)
                   && seconds >= StallSeconds && movedMeters < StallMeters;
        }
    }
}
