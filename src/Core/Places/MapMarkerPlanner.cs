using System;
using System.Collections.Generic;

namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    /// <summary>
    /// Pure operation planning for the icons Living Companion owns on the shared map.
    /// Diffing is identity matched by position and icon.
    /// </summary>
    public static class MapMarkerPlanner
    {
        /// <summary>
        /// Plans the operations needed to make our pins match <paramref name="desired"/>.
        /// <paramref name="suppression"/> holds markers the player cleared: a matching desired marker
        /// with no pin stays unowned for a while instead of reappearing.
        /// </summary>
        public static List<MapPinOp> Diff(
            IReadOnlyList<MapMarker> desired,
            IReadOnlyList<MapPinSnapshot> ourPins,
            Func<string, string, string, string> translate,
            MapMarkerSuppression suppression = null,
            long nowTicks = 0)
        {
            // One flag per existing pin. A pin is claimed by at most one desired marker, so two
            // nearby markers never share a pin.
            List<MapPinOp> ops = new List<MapPinOp>();
            bool[] claimed = new bool[ourPins == null ? 0 : ourPins.Count];

            if (desired != null)
            {
                // Markers are matched greedily in the order given, so earlier entries pick their
                // nearest pins first.
                foreach (MapMarker marker in desired)
                {
                    // Icons are chosen per category, and all food shares one icon. A pin can
                    // therefore be matched by a different subkind of the same category; its name
                    // then differs and it is recreated.
                    string icon = MapMarkerRules.IconName(marker.Subkind);
                    string name = MapMarkerTexts.PinName(marker, translate);
                    // Matching reach is the merge radius plus 6 m. Example: Wood has 24 m, so the
                    // reach is 30 m, compared as a squared distance of 900. A subkind with no
                    // merge radius still matches within 6 m.
                    float radius = MapMarkerRules.MergeRadius(marker.Subkind) + 6f;

                    // Nearest free pin with the right icon.
                    int match = -1;
                    float best = float.MaxValue;
                    for (int i = 0; ourPins != null && i < ourPins.Count; i++)
                    {
                        if (claimed[i] || ourPins[i].Icon != icon)
                        {
                            continue;
                        }

                        float dx = ourPins[i].X - marker.X;
                        float dz = ourPins[i].Z - marker.Z;
                        float distance = (dx * dx) + (dz * dz);
                        if (distance <= radius * radius && distance < best)
                        {
                            match = i;
                            best = distance;
                        }
                    }

                    if (match < 0)
                    {
                        // Suppression is consulted only when no pin matches, so a cleared marker
                        // whose pin still exists keeps that pin.
                        if (suppression != null && suppression.IsSuppressed(marker, nowTicks))
                        {
                            continue;
                        }

                        ops.Add(new MapPinOp(MapPinOpKind.Add, -1, marker, name, icon));
                        continue;
                    }

                    claimed[match] = true;
                    MapPinSnapshot existing = ourPins[match];
                    // A changed name produces a Recreate, not an in-place edit of the pin.
                    if (!string.Equals(existing.Name, name, StringComparison.Ordinal))
                    {
                        ops.Add(new MapPinOp(MapPinOpKind.Recreate, existing.Handle, marker, name, icon));
                        continue;
                    }

                    float moveX = existing.X - marker.X;
                    float moveZ = existing.Z - marker.Z;
                    // A shift of up to 1.5 m (2.25 in squared meters) produces no op.
                    if ((moveX * moveX) + (moveZ * moveZ) > MapMarkerRules.MoveThresholdMeters * MapMarkerRules.MoveThresholdMeters)
                    {
                        ops.Add(new MapPinOp(MapPinOpKind.Move, existing.Handle, marker, name, icon));
                    }
                }
            }

            // Every pin left unclaimed is removed. A null or empty desired list removes all our
            // pins.
            for (int i = 0; ourPins != null && i < ourPins.Count; i++)
            {
                if (!claimed[i])
                {
                    ops.Add(new MapPinOp(MapPinOpKind.Remove, ourPins[i].Handle, null, ourPins[i].Name, ourPins[i].Icon));
                }
            }

            return ops;
        }

        /// <summary>
        /// Caps one sync's pin work. Additions of dangers and graves go first, then other
        /// additions, recreations (dangers ahead), moves and removals; within a rank the
        /// higher priority wins. The rest waits for the next pass.
        /// </summary>
        public static List<MapPinOp> Limit(List<MapPinOp> ops, int maximum)
        {
            // Sorts a copy, so the caller's list keeps its order.
            List<MapPinOp> ordered = new List<MapPinOp>(ops);
            // List.Sort is not stable, so ops equal in both rank and priority may come out in any
            // order.
            ordered.Sort(delegate(MapPinOp a, MapPinOp b)
            {
                // Removals carry no marker and count as priority 0 within their rank.
                int rank = Rank(a).CompareTo(Rank(b));
                if (rank != 0)
                {
                    return rank;
                }

                // Higher priority markers claim the pins first.
                int priorityA = a.Marker == null ? 0 : MapMarkerRules.Priority(a.Marker.Subkind);
                int priorityB = b.Marker == null ? 0 : MapMarkerRules.Priority(b.Marker.Subkind);
                return priorityB.CompareTo(priorityA);
            });

            // A negative maximum acts as zero and yields an empty list.
            if (maximum < 0)
            {
                maximum = 0;
            }

            // Example: 9 ops with a maximum of 6 keep the first 6 after sorting. The other 3 are
            // not returned; a later Diff against unchanged pins yields them again.
            if (ordered.Count > maximum)
            {
                ordered.RemoveRange(maximum, ordered.Count - maximum);
            }

            return ordered;
        }

        // New dangers and graves first, then other additions, recreations, moves, removals.
        private static int Rank(MapPinOp op)
        {
            switch (op.Kind)
            {
                case MapPinOpKind.Add:
                    // Tombstones are Death, not Danger, so they are named explicitly to share rank
                    // 0 with dangers.
                    return op.IsDanger || op.Marker?.Subkind == MapMarkerSubkind.Tombstone ? 0 : 1;

                case MapPinOpKind.Recreate:
                    return op.IsDanger ? 2 : 3;

                case MapPinOpKind.Move:
                    return 4;

                default:
                    return 5;
            }
        }
    }
}
