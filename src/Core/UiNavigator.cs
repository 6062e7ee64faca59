/*
 * Tracks which window element keyboard or controller focus is on, as a zone plus an index inside
 * that zone, and whether the focus marker is shown. Move steps within a zone horizontally and
 * between zones vertically, while Step walks every element in one wrapped linear order from roles
 * through tabs to the input. Both moves, and Focus, make the marker visible; Hide and Reset clear
 * it.
 */
namespace Altarex.Valheim.LivingCompanion.Core
{
    using System;

    /// <summary>
    /// Keyboard and controller navigation state for the companion window across three zones: roles, tabs and the
    /// conversation input. Counts are supplied by the panel.
    /// </summary>
    public sealed class UiNavigator
    {
        /// <summary>
        /// Element counts indexed by the zone's byte value in roles, tabs, input order; Move, Step
        /// and Linear all rely on that order.
        /// </summary>
        private readonly int[] counts;

        public UiNavZone Zone { get; private set; }

        public int Index { get; private set; }

        public bool Visible { get; private set; }

        public UiNavigator(int roles, int tabs)
        {
            // Counts below one become one so the modulo and index clamps never divide by zero; the
            // input zone always has one element.
            counts = new[] { Math.Max(1, roles), Math.Max(1, tabs), 1 };
        }

        public int Count(UiNavZone zone)
        {
            return counts[(byte)zone];
        }

        public int TotalElements
        {
            get
            {
                return counts[0] + counts[1] + counts[2];
            }
        }

        public void Reset()
        {
            Zone = UiNavZone.Roles;
            Index = 0;
            Visible = false;
        }

        public void Hide()
        {
            Visible = false;
        }

        public void Focus(UiNavZone zone, int index)
        {
            Zone = zone;
            Index = Math.Max(0, Math.Min(index, counts[(byte)zone] - 1));
            Visible = true;
        }

        public void Move(int dx, int dy)
        {
            Visible = true;
            if (dx != 0 && Zone != UiNavZone.Input)
            {
                int count = counts[(byte)Zone];
                // Wraps around the zone, so with four roles moving left from index 0 gives ((0 -
                // 1) % 4 + 4) % 4 = 3.
                Index = ((Index + Math.Sign(dx)) % count + count) % count;
            }

            if (dy != 0)
            {
                // The zone shift is clamped, so moving up from roles or down from the input stays
                // in the same zone.
                int next = Math.Max(0, Math.Min(2, (byte)Zone + Math.Sign(dy)));
                int current = counts[(byte)Zone];
                int target = counts[next];
                // Keeps the relative position across zones: index 2 of 4 roles maps to round(2 * 6
                // / 3) = 4 of 7 tabs.
                Index = next == 2
                    ? 0
                    : Math.Min(target - 1, current <= 1 ? 0 : (int)Math.Round(Index * (target - 1d) / (current - 1)));
                Zone = (UiNavZone)(byte)next;
            }
        }

        public void Step(int direction)
        {
            Visible = true;
            // Position in the combined order, so with 4 roles and 5 tabs, stepping forward from
            // the input (9) wraps to role 0.
            int next = Linear() + (direction >= 0 ? 1 : -1);
            int total = TotalElements;
            next = (next % total + total) % total;
            if (next < counts[0])
            {
                Zone = UiNavZone.Roles;
                Index = next;
            }
            else if (next < counts[0] + counts[1])
            {
                Zone = UiNavZone.Tabs;
                Index = next - counts[0];
            }
            else
            {
                Zone = UiNavZone.Input;
                Index = 0;
            }
        }

        public int Linear()
        {
            return Zone == UiNavZone.Roles ? Index : Zone == UiNavZone.Tabs ? counts[0] + Index : counts[0] + counts[1];
        }
    }
}
