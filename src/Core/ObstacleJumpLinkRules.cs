using System;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>One verdict for the companion's own mouth (see
    /// <see cref="ObstacleJumpLinkRules.Decide"/>): the first check that failed, and
    /// <see cref="JumpWhy"/> is that check's jump reason, never recomputed at the call site.</summary>
    public struct JumpLinkDecision
    {
        public JumpLinkVerdict Verdict;
        public ObstacleReason JumpWhy;
        /// <summary>
        /// Exactly one of the three way-out flags is set on a Link, in the order path, home, jump.
        /// </summary>
        public bool WayOutByPath;
        public bool WayOutByHome;
        public bool WayOutByJump;
        public bool Link => Verdict == JumpLinkVerdict.Link;

        /// <summary>
        /// For example "Link/out=home" or "NoWayOut/JumpNoLanding"; the jump reason appears only
        /// when one was set.
        /// </summary>
        public override string ToString() => Verdict +
            (JumpWhy != ObstacleReason.None ? "/" + JumpWhy : "")
            + (Verdict == JumpLinkVerdict.Link
               ? (WayOutByPath ? "/out=path" : WayOutByHome ? "/out=home" : "/out=jump") : "");
    }

    // Rules for the jump as a *link* between two places, not only as crossing of one
    // blocked edge:
    //   * mouth  — a solid, jumpable blocker at the end of a partial path;
    //   * goal   — a path to the target from the landing point;
    //   * return — a way back out: a full path, the home node, or a jump back;
    //   * load   — a jump back needs the carried weight to stay within 75 % of the limit.
    public static class ObstacleJumpLinkRules
    {
        /// <summary>Fraction of the carry limit that must stay free for a jump back out.</summary>
        public const float LoadReserve = 0.25f;
        /// <summary>How long a link waits out wetness.</summary>
        public const float WetWaitSeconds = 30f;
        /// <summary>Height above a column's top within which another top still belongs to
        /// the same column.</summary>
        public const float ColumnBodyClearance = 2f;
        /// <summary>Horizontal drift a fresh reading may have against the first one of the
        /// same blocker and still be the very same crossing.</summary>
        public const float SameCrossingMeters = 1f;
        /// <summary>Vertical drift a fresh reading may have against the first one of the same
        /// blocker and still count as the same crossing.</summary>
        public const float SameCrossingHeightSlack = 0.15f;

        private static bool IsFinite(float v)
        {
            return !float.IsNaN(v) && !float.IsInfinity(v);
        }

        /// <summary>Kinds the companion may jump over: anything that does not move and is not
        /// a creature, door, terrain, ditch or ship.</summary>
        public static bool KindJumpable(ObstacleKind kind, bool moving)
        {
            return !moving
                && kind != ObstacleKind.Creature && kind != ObstacleKind.Door && kind != ObstacleKind.Terrain
                && kind != ObstacleKind.Ditch && kind != ObstacleKind.Ship;
        }

        /// <summary>Climb-back hypothesis: stamina/combat/water/encumbrance are not gates.</summary>
        public static ObstacleJumpInput WayOutInput(ObstacleJumpInput measured)
        {
            // Full stamina and no combat, water or encumbrance: a way back is judged on geometry,
            // landing and height alone. All other fields stay as measured.
            measured.Stamina = measured.MaxStamina;
            measured.InCombat = false;
            measured.InWater = false;
            measured.Encumbered = false;
            return measured;
        }

        public static bool WetNow(bool wetStatus, bool raining)
        {
            // Rain alone counts as wet, even without the wet status.
            return wetStatus || raining;
        }

        /// <summary>True when wetness — and only wetness — is what stops the crossing right
        /// now: the plan failed as too high or too slippery, and with Wet:=false the very same
        /// input clears. A plan that failed for any other reason is never worth the rain wait.</summary>
        public static bool WetBlocksOnly(in ObstacleJumpInput live, in ObstacleJumpPlan plan)
        {
            if (!live.Wet) return false;
            // Only TooHigh and TooSlippery can be caused by wetness; a dry re-run that then fails
            // on anything else, such as TooThick, still returns false.
            if (plan.Ok || (plan.Verdict != ObstacleJumpVerdict.TooHigh
                && plan.Verdict != ObstacleJumpVerdict.TooSlippery)) return false;
            var dry = live;
            dry.Wet = false;
            return ObstacleJumpRules.Evaluate(dry).Ok;
        }

        /// <summary>Top of a column of touching tops: <paramref name="top"/> climbs to any
        /// other top that lies above it within ColumnBodyClearance, until none is left.</summary>
        public static float ColumnTop(float top, float[] otherTops, int count)
        {
            if (!IsFinite(top) || otherTops == null) return top;
            // A count above the array length is clamped; zero or negative scans nothing and
            // returns top.
            if (count > otherTops.Length) count = otherTops.Length;
            var grew = true;
            // The scan repeats until nothing grows, so order does not matter. Top 1 with others
            // {4, 2.5, 7} rises to 2.5 and then 4; 7 is 3 m above 4 and is left out.
            while (grew)
            {
                grew = false;
                for (var i = 0; i < count; i++)
                {
                    var t = otherTops[i];
                    if (!IsFinite(t) || t <= top || t > top + ColumnBodyClearance) continue;
                    top = t;
                    grew = true;
                }
            }
            return top;
        }

        /// <summary>A fresh measurement is the same crossing when it hits and either shares
        /// the root, or drifts no more than SameCrossingMeters horizontally and
        /// SameCrossingHeightSlack in height and still has a goal path from the live landing.</summary>
        public static bool SameCrossing(bool liveHit, bool sameRoot, float nearShiftMeters,
            float landingShiftMeters, float plannedHeight, float liveHeight, bool goalPathFromLiveLanding)
        {
            if (!liveHit) return false;
            // A shared root skips the drift limits and the goal-path check.
            if (sameRoot) return true;
            return IsFinite(nearShiftMeters) && IsFinite(landingShiftMeters)
                && IsFinite(plannedHeight) && IsFinite(liveHeight)
                && nearShiftMeters <= SameCrossingMeters && landingShiftMeters <= SameCrossingMeters
                && System.Math.Abs(liveHeight - plannedHeight) <= SameCrossingHeightSlack
                   && goalPathFromLiveLanding;
        }

        /// <summary>Whether the carried weight leaves LoadReserve of the carry limit free
        /// for a jump back out.</summary>
        public static bool LoadLeavesReserve(float carryWeight, float carryLimit)
        {
            // With a limit of 300, up to 225 may be carried. A zero or negative limit or weight
            // never passes.
            return IsFinite(carryWeight) && IsFinite(carryLimit) && carryLimit > 0f
                && carryWeight >= 0f && carryWeight <= carryLimit * (1f - LoadReserve);
        }

        /// <summary>The whole order, one verdict: a reason is the first thing that failed,
        /// nothing more.</summary>
        public static JumpLinkDecision Decide(in JumpLinkInput i)
        {
            var d = default(JumpLinkDecision);
            // Checks run in a fixed order and the first failure is the verdict; reordering changes
            // which reason the companion speaks.
            if (!i.Enabled) return Make(JumpLinkVerdict.Disabled, d);
            if (i.FullPath) return Make(JumpLinkVerdict.NotNeeded, d);
            if (!i.PartialPathEnd) return Make(JumpLinkVerdict.NoPartialPath, d);
            if (i.InCombat) return Make(JumpLinkVerdict.InCombat, d);
            if (i.OnShipOrInterior) return Make(JumpLinkVerdict.Protected, d);
            if (!i.BlockerSolid) return Make(JumpLinkVerdict.NothingSolid, d);
            // Only kinds that can be jumped over.
            if (!KindJumpable(i.Kind, i.Moving)) return Make(JumpLinkVerdict.NotJumpable, d);
            if (i.FireOrHazard) return Make(JumpLinkVerdict.FireOrHazard, d);
            // A maximum below 1 still allows one try.
            if (i.JumpTries >= System.Math.Max(1, i.JumpTriesMax))
            {
                d.JumpWhy = ObstacleReason.JumpBudget;
                return Make(JumpLinkVerdict.BudgetExhausted, d);
            }
            var toLanding = i.JumpIn; // the caller's statement verdict; copy, never mutate
            if (!toLanding.Ok)
            {
                d.JumpWhy = ObstacleJumpRules.ReasonOf(i.JumpIn.Verdict);
                return Make(JumpLinkVerdict.JumpInRefused, d);
            }
            // Way out is only examined once the target is reachable from the landing.
            if (!i.TargetPathFromLanding) return Make(JumpLinkVerdict.TargetUnreachable, d);
            d.WayOutByPath = i.WayOutPathFull;
            // A full path is preferred, then the home node; a jump back is considered only when
            // neither exists.
            d.WayOutByHome = !d.WayOutByPath && i.LandingReachesHome;
            d.WayOutByJump = !d.WayOutByPath && !d.WayOutByHome && i.JumpOutLandsBack
                && i.JumpOut.Ok;
            if (!d.WayOutByPath && !d.WayOutByHome && !d.WayOutByJump)
            {
                // A jump out that is fine but does not land back reports JumpNoLanding; otherwise
                // the jump-out plan's own refusal.
                d.JumpWhy = i.JumpOut.Ok
                    ? ObstacleReason.JumpNoLanding
                    : ObstacleJumpRules.ReasonOf(i.JumpOut.Verdict);
                return Make(JumpLinkVerdict.NoWayOut, d);
            }
            // A jump back out must leave the load reserve.
            if (d.WayOutByJump && !LoadLeavesReserve(i.CarryWeight, i.CarryLimit))
                return Make(JumpLinkVerdict.Overloaded, d);
            return Make(JumpLinkVerdict.Link, d);
        }

        private static JumpLinkDecision Make(JumpLinkVerdict verdict, JumpLinkDecision d)
        {
            d.Verdict = verdict;
            return d;
        }

        /// <summary>The readable why of a decision, in English or Russian, with the jump
        /// reason's own phrase where one is set.</summary>
        public static string Why(in JumpLinkDecision d, bool english)
        {
            // JumpWhy is set only for BudgetExhausted, JumpInRefused and NoWayOut, so only those
            // carry the jump phrase.
            var budget = d.JumpWhy == ObstacleReason.None
                ? ""
                : ObstacleText.Raw(ObstacleText.WhyKey(d.JumpWhy, ObstacleProtection.None), english);
            switch (d.Verdict)
            {
                case JumpLinkVerdict.JumpInRefused: return (english ? "cannot jump in: " : "не перепрыгнуть внутрь: ") + budget;
                case JumpLinkVerdict.TargetUnreachable: return english ? "beyond the wall there is still no way to the target" : "за стеной к цели всё равно не пройти";
                case JumpLinkVerdict.NoWayOut: return (english ? "I could not get back out (" : "обратно оттуда не выбраться (") + budget + ")";
                case JumpLinkVerdict.Overloaded: return english ? "too much load to jump back out" : "слишком тяжёлая ноша, чтобы выпрыгнуть обратно";
                case JumpLinkVerdict.BudgetExhausted: return english ? "my jumps did not carry me over" : "прыжки не перенесли меня через преграду";
                case JumpLinkVerdict.FireOrHazard: return english ? "fire or lava at the wall" : "у стены огонь или лава";
                case JumpLinkVerdict.NotJumpable: return english ? "not something to jump over" : "через это не прыгают";
                case JumpLinkVerdict.InCombat: return english ? "danger is near" : "рядом опасность";
                // Verdicts without a phrase, including Link, return the enum name in either
                // language.
                default: return d.Verdict.ToString();
            }
        }
    }
}
