using System;
using System.Collections.Generic;
using System.Linq;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// The point wheel's slot table and its hit test.
    /// </summary>
    public static class PointWheelRules
    {
        /// <summary>
        /// The shape of a chip on the wheel.
        /// </summary>
        public const float ChipWidth = 118f;
        public const float ChipHeight = 34f;

        /// <summary>
        /// The narrower width of the stance ring's chips.
        /// </summary>
        public const float StanceChipWidth = 92f;

        /// <summary>The stick's dead zone.</summary>
        public const float StickDeadZone = 0.35f;

        /// <summary>
        /// The stick deflections at which the orders ring and the work ring begin.
        /// </summary>
        public const float StickOrdersFrom = 0.55f;
        /// <summary>
        /// Stick deflection is the length of (x, y), so both thresholds apply in every direction.
        /// </summary>
        public const float StickWorkFrom = 0.85f;

        /// <summary>Every slot, ring by ring.</summary>
        private static readonly WheelSlot[] Table = new[]
        {
            // The combat stance.
            new WheelSlot(WheelAction.StanceBalanced, WheelRing.Stances, 0, "pointcmd.wheel.balanced", false),
            new WheelSlot(WheelAction.StanceRanged,   WheelRing.Stances, 1, "pointcmd.wheel.ranged",   false),
            new WheelSlot(WheelAction.StancePassive,  WheelRing.Stances, 2, "pointcmd.wheel.passive",  false),
            new WheelSlot(WheelAction.StanceMelee,    WheelRing.Stances, 3, "pointcmd.wheel.melee",    false),

            // The loose orders.
            new WheelSlot(WheelAction.Follow,       WheelRing.Orders, 0, "pointcmd.wheel.follow",  false),
            new WheelSlot(WheelAction.Stay,         WheelRing.Orders, 1, "pointcmd.wheel.stay",    false),
            new WheelSlot(WheelAction.Guard,        WheelRing.Orders, 2, "pointcmd.wheel.guard",   false),
            new WheelSlot(WheelAction.Work,         WheelRing.Orders, 3, "pointcmd.wheel.work",    false),
            new WheelSlot(WheelAction.Recall,       WheelRing.Orders, 4, "pointcmd.wheel.recall",  false),
            new WheelSlot(WheelAction.RestSit,      WheelRing.Orders, 5, "pointcmd.wheel.rest",    false),
            new WheelSlot(WheelAction.Sleep,        WheelRing.Orders, 6, "pointcmd.wheel.sleep",   false),
            new WheelSlot(WheelAction.Haul,         WheelRing.Orders, 7, "pointcmd.wheel.haul",    false),

            // The work pass.
            new WheelSlot(WheelAction.GatherWood,  WheelRing.Work, 0, "pointcmd.wheel.wood",    false),
            new WheelSlot(WheelAction.GatherStone, WheelRing.Work, 1, "pointcmd.wheel.stone",   false),
            new WheelSlot(WheelAction.GatherOre,   WheelRing.Work, 2, "pointcmd.wheel.ore",     false),
            new WheelSlot(WheelAction.GatherFood,  WheelRing.Work, 3, "pointcmd.wheel.food",    false),
            new WheelSlot(WheelAction.Hunt,        WheelRing.Work, 4, "pointcmd.wheel.hunt",    false),
            new WheelSlot(WheelAction.Build,       WheelRing.Work, 5, "pointcmd.wheel.build",   false),
            new WheelSlot(WheelAction.Scout,       WheelRing.Work, 6, "pointcmd.wheel.scout",   false),

            // Toggles: shown lit when on.
            new WheelSlot(WheelAction.MapMarkers, WheelRing.Work, 7, "pointcmd.wheel.markers", true),
            new WheelSlot(WheelAction.FarTrips,   WheelRing.Work, 8, "pointcmd.wheel.trips",   true),
        };

        /// <summary>All slots.</summary>
        public static IReadOnlyList<WheelSlot> Slots { get { return Table; } }

        /// <summary>Number of slots in a ring.</summary>
        public static int Count(WheelRing ring)
        {
            // A ring with no slots counts 0, which WedgeAt treats as having no direction.
            int n = 0;
            foreach (WheelSlot slot in Table) if (slot.Ring == ring) n++;
            return n;
        }

        /// <summary>Looks one up by the action it carries.</summary>
        public static bool TryGet(WheelAction action, out WheelSlot slot)
        {
            foreach (WheelSlot candidate in Table)
            {
                // This returns the first match, so an action should appear only once in the table.
                if (candidate.Action == action) { slot = candidate; return true; }
            }
            slot = default(WheelSlot);
            return false;
        }

        /// <summary>The slot at a position in a ring, or null when there is none.</summary>
        public static WheelSlot? At(WheelRing ring, int index)
        {
            foreach (WheelSlot candidate in Table)
            {
                // Index -1 from WedgeAt, or any index past the ring's end, finds nothing and
                // returns null.
                if (candidate.Ring == ring && candidate.Index == index) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Which way a wedge on a ring lies.
        /// </summary>
        /// <remarks>
        /// Wedges run clockwise with wedge 0 straight up, and the ring advances by its own
        /// resolution: three wedges sit at 0°, 120° and 240°, eight at 0° through 315° in
        /// 45° steps, 20 at 0° through 342° in 18°.  A count of nothing has no direction.
        /// </remarks>
        public static float CentreAngle(int index, int count)
        {
            // The four stance wedges sit at 0°, 90°, 180° and 270°, and the nine work wedges
            // advance in 40° steps.
            return count <= 0 ? 0f : index * (360f / count);
        }

        /// <summary>
        /// Which wedge a direction falls in on a ring that has this many.
        /// </summary>
        /// <remarks>
        /// Each wedge owns the half-width to either side of its centre, evenly - with 20 a
        /// wedge is 18° wide and wedge 0 runs from 351° round through 9°, so a direction
        /// just past 348° reads as wedge 19 and one just past 12° reads as wedge 1, and a
        /// bearing exactly on an edge goes to the later wedge.
        /// </remarks>
        public static int WedgeAt(float dx, float dy, int count)
        {
            // A zero vector is refused because Atan2(0, 0) returns 0 and would read as wedge 0.
            // The -1 never matches a slot, so callers get no hit.
            if (count <= 0 || float.IsNaN(dx) || float.IsNaN(dy)
                || float.IsInfinity(dx) || float.IsInfinity(dy) || (dx == 0f && dy == 0f))
            {
                return -1;
            }

            // Atan2(dx, -dy) turns the point into a bearing measured clockwise from straight up,
            // because y runs down. (0, -1) gives 0°, (1, 0) gives 90°, and (-1, 0) gives -90°
            // before the wrap below.
            double degrees = Math.Atan2(dx, -dy) * 180.0 / Math.PI;
            if (degrees < 0.0) degrees += 360.0;

            double width = 360.0 / count;
            // Adding half a wedge before flooring centres each wedge on its angle. With nine
            // wedges the width is 40°, so a bearing of 30° gives floor(50 / 40) = 1, and 350°
            // gives floor(370 / 40) = 9.
            int nearest = (int)Math.Floor((degrees + width / 2.0) / width);
            // A bearing within half a wedge below 360° rounds up to count here, and it belongs
            // back on wedge 0.
            if (nearest >= count) nearest = 0;
            return nearest;
        }

        /// <summary>Where a wedge's centre is, in wheel units from the middle.</summary>
        /// <remarks>
        /// x runs right and y runs down.  This is where the wedge's label sits, not the
        /// whole wedge.
        /// </remarks>
        public static void WedgeCentre(WheelGeometry g, WheelRing ring, int index,
            out float x, out float y)
        {
            float degrees = CentreAngle(index, Count(ring));
            float radian = (float)(degrees * Math.PI / 180.0);
            float radius = g.MiddleOf(ring);
            x = (float)Math.Sin(radian) * radius;
            // y is negated so that 0° points up on a wheel whose y runs down, matching the bearing
            // WedgeAt reads back. For example, 90° gives (radius, 0).
            y = -(float)Math.Cos(radian) * radius;
        }

        /// <summary>
        /// A wedge's chip, centred on its centre.
        /// </summary>
        /// <remarks>
        /// The height does not depend on the ring's thickness.
        /// </remarks>
        public static void ChipRect(WheelGeometry g, WheelSlot slot, float scale,
            out float left, out float top, out float width, out float height)
        {
            WedgeCentre(g, slot.Ring, slot.Index, out float x, out float y);
            // The scale sizes the chip only; its centre stays at the wedge centre in wheel units.
            width = (slot.Ring == WheelRing.Stances ? StanceChipWidth : ChipWidth) * scale;
            height = ChipHeight * scale;
            left = x - width * 0.5f;
            top = y - height * 0.5f;
        }

        /// <summary>
        /// What is under a point, measured from the middle in wheel units.
        /// </summary>
        public static WheelHit HitTest(WheelGeometry g, float dx, float dy)
        {
            // An invalid geometry or a non-finite point hits nothing.
            if (!g.Valid || float.IsNaN(dx) || float.IsNaN(dy)
                || float.IsInfinity(dx) || float.IsInfinity(dy))
            {
                return WheelHit.Outside;
            }

            float distance = (float)Math.Sqrt(dx * dx + dy * dy);
            // The centre is tested before the outer edge. Every boundary belongs to the inner
            // ring, so a point exactly on StancesEnd is a stance.
            if (distance <= g.Centre) return WheelHit.Centre;
            if (distance > g.WorkEnd) return WheelHit.Outside;

            WheelRing ring = distance <= g.StancesEnd ? WheelRing.Stances
                : distance <= g.OrdersEnd ? WheelRing.Orders : WheelRing.Work;

            // WedgeAt uses the hit ring's own count, so the same bearing can pick different wedge
            // numbers on different rings.
            int index = WedgeAt(dx, dy, Count(ring));
            WheelSlot? slot = At(ring, index);
            return slot == null
                ? WheelHit.Outside
                : new WheelHit(WheelHitKind.Wedge, slot.Value.Action);
        }

        /// <summary>
        /// The stick's equivalent.
        /// </summary>
        /// <remarks>
        /// The stick runs -1..1 with up positive, so its y is flipped onto the wheel's.
        /// There is no centre here: a stick inside the dead zone hits nothing.
        /// </remarks>
        public static WheelHit FromStick(float x, float y, float deadZone = StickDeadZone)
        {
            if (float.IsNaN(x) || float.IsNaN(y) || float.IsInfinity(x) || float.IsInfinity(y))
            {
                return WheelHit.Outside;
            }

            float distance = (float)Math.Sqrt(x * x + y * y);
            // The comparison is strict, so a deflection of exactly the dead zone already counts as
            // the stance ring.
            if (distance < deadZone) return WheelHit.Outside;

            WheelRing ring;
            // Stances run from the dead zone to below 0.55, orders from 0.55 to below 0.85, and
            // work from 0.85 upward. A diagonal stick past 1, such as (1, 1) at about 1.41, still
            // reads as work.
            if (distance < StickOrdersFrom) ring = WheelRing.Stances;
            else if (distance < StickWorkFrom) ring = WheelRing.Orders;
            else ring = WheelRing.Work;

            // The stick's y is negated so that pushing up, (0, 1), reaches WedgeAt as (0, -1). It
            // then lands on wedge 0, like a cursor above the middle.
            int index = WedgeAt(x, -y, Count(ring));
            WheelSlot? slot = At(ring, index);
            return slot == null
                ? WheelHit.Outside
                : new WheelHit(WheelHitKind.Wedge, slot.Value.Action);
        }

        /// <summary>
        /// The action a number of steps along the current one's ring, wrapping.
        /// </summary>
        /// <remarks>
        /// An action that is not on the wheel starts at the first order.
        /// </remarks>
        public static WheelAction Next(WheelAction current, int step)
        {
            if (!TryGet(current, out WheelSlot slot))
            {
                // An action not on the wheel, None included, starts on whatever sits at orders
                // index 0.
                WheelSlot? first = At(WheelRing.Orders, 0);
                return first == null ? WheelAction.None : first.Value.Action;
            }

            int count = Count(slot.Ring);
            // The second modulo keeps negative steps in range. On the eight-slot orders ring,
            // index 1 stepped by -3 gives -2 % 8 = -2, then (-2 + 8) % 8 = 6.
            int index = ((slot.Index + step) % count + count) % count;
            // This relies on each ring's indices running from 0 to count - 1 without gaps. A
            // missing index would make At return null, and .Value would throw.
            return At(slot.Ring, index).Value.Action;
        }

        /// <summary>
        /// The wedge at the same position on the next ring, wrapping.
        /// </summary>
        /// <remarks>
        /// A position past the end of the next ring lands on its last wedge.
        /// </remarks>
        public static WheelAction NextRing(WheelAction current)
        {
            if (!TryGet(current, out WheelSlot slot))
            {
                return WheelAction.Follow;
            }

            // The cast assumes the three rings are numbered 0 to 2, so the last ring wraps back to
            // the first.
            WheelRing ring = (WheelRing)(((byte)slot.Ring + 1) % 3);
            // From FarTrips, index 8 on the work ring, the move to the four-slot stance ring lands
            // on index 3. A ring with no slots would give -1 here and leave no action to return.
            int index = Math.Min(slot.Index, Count(ring) - 1);
            return At(ring, index).Value.Action;
        }

        /// <summary>
        /// The wedge that does what a point decision would do, or None.
        /// </summary>
        public static WheelAction ForContext(PointAction action, string resource)
        {
            switch (action)
            {
                case PointAction.Attack: return WheelAction.Hunt;
                case PointAction.Gather:
                    if (string.Equals(resource, "Wood", StringComparison.Ordinal)) return WheelAction.GatherWood;
                    if (string.Equals(resource, "Stone", StringComparison.Ordinal)) return WheelAction.GatherStone;
                    // Matching is ordinal and case-sensitive. FlametalOreNew does not end in
                    // "Ore", so it and the other ore-like names are listed one by one. Any other
                    // gathered resource falls through to food.
                    if (resource.EndsWith("Ore", StringComparison.Ordinal)
                        || string.Equals(resource, "IronScrap", StringComparison.Ordinal)
                        || string.Equals(resource, "Obsidian", StringComparison.Ordinal)
                        || string.Equals(resource, "Coal", StringComparison.Ordinal)
                        || string.Equals(resource, "FlametalOreNew", StringComparison.Ordinal))
                    {
                        return WheelAction.GatherOre;
                    }
                    return WheelAction.GatherFood;
                case PointAction.SitAtFire: return WheelAction.RestSit;
                case PointAction.GoToBed: return WheelAction.Sleep;
                case PointAction.DepositInChest: return WheelAction.Haul;
                case PointAction.StayAtPoint: return WheelAction.Guard;
                case PointAction.Recall: return WheelAction.Recall;
                default: return WheelAction.None;
            }
        }

        /// <summary>
        /// The wedge the wheel opens on for a point decision.
        /// </summary>
        /// <remarks>
        /// No accepted decision selects nothing, and a decision with no wedge of its own
        /// selects the centre.
        /// </remarks>
        public static WheelHit InitialSelection(PointDecision? context)
        {
            // A missing or unaccepted decision leaves nothing selected. An accepted decision with
            // no matching wedge selects the centre.
            if (!context.HasValue || !context.Value.Accepted) return WheelHit.Outside;
            WheelAction action = ForContext(context.Value.Action, context.Value.Resource);
            if (action == WheelAction.None) return WheelHit.Centre;
            return new WheelHit(WheelHitKind.Wedge, action);
        }

        // ------------------------------------------------------------------ verbs

        /// <summary>
        /// Whether a wedge's action is available to this companion at all.
        /// </summary>
        public static WheelAvailability AvailabilityOf(WheelAction action, in WheelFacts f)
        {
            switch (action)
            {
                case WheelAction.Sleep:
                    // Only Sleep, FarTrips, Haul and Build can be disabled; every other action is
                    // always Ready.
                    if (!f.SleepFeatureOn) return WheelAvailability.Disabled;
                    return WheelAvailability.Ready;
                case WheelAction.FarTrips:
                    // Availability follows the config switch, while the lit state in ToggleState
                    // follows whether the trips were granted.
                    if (!f.FarTripsConfigEnabled) return WheelAvailability.Disabled;
                    return WheelAvailability.Ready;
                case WheelAction.Haul:
                    if (!f.HaulPresent) return WheelAvailability.Disabled;
                    return WheelAvailability.Ready;
                case WheelAction.Build:
                    if (!f.BuildPanelAvailable) return WheelAvailability.Disabled;
                    return WheelAvailability.Ready;
                default:
                    return WheelAvailability.Ready;
            }
        }

        /// <summary>Whether a toggle's wedge shows lit.</summary>
        public static bool ToggleState(WheelAction action, in WheelFacts f)
        {
            switch (action)
            {
                // A wedge that is not one of these two toggles never shows lit.
                case WheelAction.MapMarkers: return f.MapMarkersOn;
                case WheelAction.FarTrips: return f.FarTripsGranted;
                default: return false;
            }
        }

        /// <summary>True if the action is the stance he is already in.</summary>
        public static bool IsCurrentStance(WheelAction action, in WheelFacts f)
        {
            // False for every action that is not a stance.
            return (action == WheelAction.StanceBalanced && f.Stance == CombatStance.Balanced)
                || (action == WheelAction.StancePassive && f.Stance == CombatStance.Passive)
                || (action == WheelAction.StanceRanged && f.Stance == CombatStance.Ranged)
                || (action == WheelAction.StanceMelee && f.Stance == CombatStance.Melee);
        }

        /// <summary>
        /// What a confirmed wedge does: the route it takes, the intent it speaks and that
        /// intent's arguments.
        /// </summary>
        /// <remarks>
        /// A toggle's route asks for the opposite of its current state.
        /// </remarks>
        public static WheelRoute RouteOf(WheelAction action, in WheelFacts f)
        {
            switch (action)
            {
                case WheelAction.StanceBalanced: return new WheelRoute(WheelRouteKind.Intent, DialogueIntentKind.StanceBalanced, 0, "");
                case WheelAction.StanceRanged: return new WheelRoute(WheelRouteKind.Intent, DialogueIntentKind.StanceRanged, 0, "");
                case WheelAction.StancePassive: return new WheelRoute(WheelRouteKind.Intent, DialogueIntentKind.StancePassive, 0, "");
                case WheelAction.StanceMelee: return new WheelRoute(WheelRouteKind.Intent, DialogueIntentKind.StanceMelee, 0, "");
                case WheelAction.Follow: return new WheelRoute(WheelRouteKind.Intent, DialogueIntentKind.Follow, 0, "");
                case WheelAction.Stay: return new WheelRoute(WheelRouteKind.Intent, DialogueIntentKind.Stay, 0, "");
                case WheelAction.Guard: return new WheelRoute(WheelRouteKind.Intent, DialogueIntentKind.Guard, 0, "");
                case WheelAction.Work: return new WheelRoute(WheelRouteKind.Intent, DialogueIntentKind.Resume, 0, "");
                // Routes that do not speak an intent still carry Status in the intent slot.
                case WheelAction.Recall: return new WheelRoute(WheelRouteKind.Recall, DialogueIntentKind.Status, 0, "");
                case WheelAction.RestSit: return new WheelRoute(WheelRouteKind.RestSit, DialogueIntentKind.Status, 0, "");
                case WheelAction.Sleep: return new WheelRoute(WheelRouteKind.Sleep, DialogueIntentKind.Status, 0, "");
                case WheelAction.Haul: return new WheelRoute(WheelRouteKind.Intent, DialogueIntentKind.HaulOrder, 0, "");
                // Gather routes carry 20 as the amount and the prefab id to harvest. Routes of
                // other kinds leave these at 0 and empty.
                case WheelAction.GatherWood: return new WheelRoute(WheelRouteKind.Intent, DialogueIntentKind.Harvest, 20, "Wood");
                case WheelAction.GatherStone: return new WheelRoute(WheelRouteKind.Intent, DialogueIntentKind.Harvest, 20, "Stone");
                // Every ore order asks for CopperOre, whichever ore the wedge was opened for.
                case WheelAction.GatherOre: return new WheelRoute(WheelRouteKind.Intent, DialogueIntentKind.Harvest, 20, "CopperOre");
                case WheelAction.GatherFood: return new WheelRoute(WheelRouteKind.Intent, DialogueIntentKind.Forage, 0, "");
                case WheelAction.Hunt: return new WheelRoute(WheelRouteKind.Hunt, DialogueIntentKind.AttackFirst, 0, "");
                case WheelAction.Build: return new WheelRoute(WheelRouteKind.OpenPanel, DialogueIntentKind.Status, 0, "");
                case WheelAction.Scout: return new WheelRoute(WheelRouteKind.Intent, DialogueIntentKind.Scout, 0, "");
                case WheelAction.MapMarkers:
                    // This asks for the opposite of the current marker state.
                    return new WheelRoute(WheelRouteKind.Intent, f.MapMarkersOn ? DialogueIntentKind.MarkersOff : DialogueIntentKind.MarkersOn, 0, "");
                case WheelAction.FarTrips:
                    return new WheelRoute(WheelRouteKind.Intent, DialogueIntentKind.RoutinePermission,
                        f.FarTripsGranted ? 0 : 1, "trips");
            }
            // Reached for None and for any action that has no case above.
            return WheelRoute.None;
        }
    }
}
