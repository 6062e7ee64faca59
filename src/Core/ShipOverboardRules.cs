namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// Rules for a companion in the water beside the commander's ship: when it counts as fallen
    /// overboard, when a recovery may start, whether it may swim to a boarding point the
    /// commander brought to hand, and how a passenger leaves a ship (walk, bridge, swim).
    /// </summary>
    public static class ShipOverboardRules
    {
        /// <summary>Seconds the deck may give no cell before the recovery starts anyway (and falls back to shore).</summary>
        public const float DeckWaitSeconds = 2f;
        /// <summary>Fastest ship (m/s) a recovery swims after; the boarding's continue speed.</summary>
        public const float MaxShipSpeed = ShipPassengerRules.BoardContinueSpeed;
        /// <summary>Farthest hull (m) a recovery swims to; the boarding's abandon distance.</summary>
        public const float MaxHullMeters = ShipPassengerRules.BoardAbandonDistance;
        /// <summary>Highest boarding point above the feet (m) the jumps and the assist can reach.</summary>
        public const float MaxBoardRise = 3.5f;
        /// <summary>Metres of swim kept in reserve over the distance to swim.</summary>
        public const float SwimReserveMeters = 4f;

        /// <summary>
        /// A boarding that is still approaching or climbing owns the wade, unless the body is
        /// swimming: a boarding walks and wades, it does not swim.
        /// </summary>
        public static bool BoardingOwnsWade(bool boardingApproachOrClimb, bool swimming)
            => boardingApproachOrClimb && !swimming;

        /// <summary>
        /// The companion is overboard when the commander is on the ship, the companion is not, it
        /// was aboard that ship a moment ago and has been wet for the confirm time (1 s).
        /// </summary>
        public static bool IsOverboard(bool commanderOnShip, bool npcOnShip, bool aboardRecently, bool npcWet,
            float wetSeconds)
            => commanderOnShip && !npcOnShip && aboardRecently && npcWet
                && ShipPassengerRules.Finite(wetSeconds) && wetSeconds >= ShipPassengerRules.OverboardConfirmSeconds;

        /// <summary>
        /// A recovery starts once the deck gave a cell, or after 2 s wet without one (the session
        /// then falls back to the shore).
        /// </summary>
        public static bool RecoveryMayStart(int deckCells, float wetSeconds)
            => deckCells > 0 || (ShipPassengerRules.Finite(wetSeconds) && wetSeconds >= DeckWaitSeconds);

        /// <summary>Metres the stamina carries a swimmer: stamina over the drain, times the swim speed. No drain is no limit.</summary>
        public static float SwimReach(float stamina, float drainPerSecond, float swimSpeed)
        {
            if (!ShipPassengerRules.Finite(stamina) || !ShipPassengerRules.Finite(swimSpeed) || stamina <= 0f || swimSpeed <= 0f)
                return 0f;
            if (!ShipPassengerRules.Finite(drainPerSecond) || drainPerSecond <= 0f) return float.PositiveInfinity;
            return stamina / drainPerSecond * swimSpeed;
        }

        /// <summary>
        /// A swim to the boarding point is weighed only when the walk boarding refused for want of
        /// a dry approach, or would board with no dry approach.
        /// </summary>
        public static bool BoardSwimCandidate(ShipBoardVerdict basic, bool dryApproach)
            => basic == ShipBoardVerdict.NoDryApproach || (basic == ShipBoardVerdict.Board && !dryApproach);

        /// <summary>
        /// Whether to swim to the boarding point, and if not, why. The checks run in order:
        /// danger, a hostile in the water, the ship's speed, the deck point, its distance, its
        /// height, and the stamina to swim there and still jump.
        /// </summary>
        public static BoardSwimVerdict EvaluateBoardSwim(ShipBoardVerdict basic, bool dryApproach, bool hostileInWater,
            bool overboardEnabled, in OverboardFrame f)
        {
            if (!overboardEnabled || !BoardSwimCandidate(basic, dryApproach)) return BoardSwimVerdict.NotApplicable;
            if (f.Danger) return BoardSwimVerdict.Danger;
            if (hostileInWater) return BoardSwimVerdict.HostileInWater;
            if (!ShipPassengerRules.SpeedAllowsBoarding(f.ShipSpeed, false)) return BoardSwimVerdict.ShipTooFast;
            if (!f.BoardPointAvailable) return BoardSwimVerdict.NoDeckPoint;
            if (!ShipPassengerRules.DistanceAllowsBoarding(f.NpcToBoardPoint, false)) return BoardSwimVerdict.TooFar;
            if (!ShipPassengerRules.Finite(f.BoardRise) || f.BoardRise > MaxBoardRise) return BoardSwimVerdict.TooHigh;
            if (!CanSwimAndJump(f, f.NpcToBoardPoint)) return BoardSwimVerdict.TooTired;
            return BoardSwimVerdict.Swim;
        }

        /// <summary>Every refusal but NotApplicable is told to the commander.</summary>
        public static bool BoardSwimReportable(BoardSwimVerdict verdict)
            => verdict != BoardSwimVerdict.NotApplicable && verdict != BoardSwimVerdict.Swim;

        /// <summary>
        /// Whether the stamina covers swimming the distance (with a reserve) and one jump after it.
        /// </summary>
        public static bool CanSwimAndJump(in OverboardFrame f, float meters)
        {
            if (!ShipPassengerRules.Finite(meters) || meters < 0f) return false;
            float jump = ShipPassengerRules.Finite(f.JumpStamina) && f.JumpStamina > 0f ? f.JumpStamina : 0f;
            return SwimReach(f.Stamina - jump, f.SwimDrainPerSecond, f.SwimSpeed) >= meters + SwimReserveMeters;
        }

        /// <summary>
        /// How a passenger leaves the ship: on foot when a dry walk exists, by the bridge when dry
        /// land lies within a jump of the deck edge, by swimming when the shore is known, no hostile
        /// is in the water and the stamina reaches it; None (decide again) otherwise.
        /// </summary>
        public static ShipExitKind ChooseExit(in ShipExitFacts f)
        {
            if (f.DryWalk) return ShipExitKind.Walk;
            if (f.BridgeFound && ShipPassengerRules.Finite(f.BridgeGap) && f.BridgeGap >= 0f
                && f.BridgeGap <= ShipPassengerRules.ExitJumpGapMeters) return ShipExitKind.Bridge;
            if (f.ShoreKnown && !f.HostileInWater && ShipPassengerRules.Finite(f.ShoreDistance)
                && SwimReach(f.Stamina, f.SwimDrainPerSecond, f.SwimSpeed) >= f.ShoreDistance + SwimReserveMeters)
                return ShipExitKind.Swim;
            return ShipExitKind.None;
        }
    }
}
