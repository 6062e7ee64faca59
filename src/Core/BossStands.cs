using System;
using System.Collections.Generic;
using System.Globalization;

namespace Altarex.Valheim.LivingCompanion.Core
{
    /// <summary>
    /// One item stand of the campaign altar.
    /// </summary>
    public sealed class BossStandFacts
    {
        public int Id;
        public float X;
        public float Y;
        public float Z;
        public float Distance;
        public bool Visible;
        public bool Occupied;
        public bool Warded;

        /// <summary>The prefab of the attached item while occupied, empty while the code holds no name for it.</summary>
        public string Attached = "";

        /// <summary>The prefabs this stand takes, empty when it names none the code reads.</summary>
        public List<string> Accepts = new List<string>();

        public CampaignPoint Point
        {
            get { return new CampaignPoint(X, Y, Z); }
        }

        public bool Valid
        {
            get
            {
                // An Id of 0 counts as unread. A NaN or negative Distance also makes the stand
                // invalid.
                return Id != 0 &&
                    !float.IsNaN(X) && !float.IsNaN(Y) && !float.IsNaN(Z) &&
                    !float.IsInfinity(X) && !float.IsInfinity(Z) &&
                    Distance >= 0f && !float.IsNaN(Distance) &&
                    Accepts != null && Attached != null;
            }
        }

        /// <summary>Whether this stand takes the item, an empty Accepts means nothing was read and nothing is claimed.</summary>
        public bool Takes(string item)
        {
            if (Accepts == null || Accepts.Count == 0)
            {
                // An empty list takes any item; the item is then checked only against what is
                // attached.
                return true;
            }

            foreach (var prefab in Accepts)
            {
                // Prefab names match ignoring case, the same way as everywhere else in planning.
                if (string.Equals(prefab, item, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>One item to place at one stand.</summary>
    public readonly struct BossStandPlacement
    {
        public int StandId { get; }
        public string Item { get; }
        public float X { get; }
        public float Y { get; }
        public float Z { get; }

        public BossStandPlacement(int standId, string item, float x, float y, float z)
        {
            StandId = standId;
            Item = item;
            X = x;
            Y = y;
            Z = z;
        }

        public CampaignPoint Point
        {
            get { return new CampaignPoint(X, Y, Z); }
        }
    }

    /// <summary>
    /// What the companion does at an altar before it presents,
    /// pure so it is tested and nothing here reads the game.
    /// </summary>
    public sealed class BossStandPlan
    {
        /// <summary>None when every loaded stand can be filled and there is nowhere this must stop.</summary>
        public BossStandBlock Block;

        /// <summary>Stands held loaded.</summary>
        public int Total;

        /// <summary>Stands already holding a unit.</summary>
        public int Filled;

        /// <summary>Held units still short of the empty stands, zero when the plan covers them.</summary>
        public int MissingUnits;

        /// <summary>Units one visit can carry, the whole set when the unit weight is unknown.</summary>
        public int PerVisit;

        /// <summary>True when one visit cannot carry a unit for every stand.</summary>
        public bool MultiVisit;

        /// <summary>True when the held units fill only part of the empty stands.</summary>
        public bool Partial;

        public bool Ok
        {
            get { return Block == BossStandBlock.None; }
        }

        /// <summary>True when every stand already holds the item.</summary>
        public bool AllFilled
        {
            // Placements is empty only when no stand was left empty. A partial plan always holds
            // at least one placement.
            get { return Ok && Placements.Count == 0; }
        }

        /// <summary>One short phrase saying what the block was or what the fill did.</summary>
        public string Detail = "";

        /// <summary>The item the plan is about, empty when none could be named.</summary>
        public string Item = "";

        /// <summary>Nearest first among the stands still to fill this visit.</summary>
        public List<BossStandPlacement> Placements = new List<BossStandPlacement>();
    }

    /// <summary>
    /// Plans filling every item stand an altar lays out before the bell
    /// approach begins.
    /// </summary>
    public static class BossStands
    {
        /// <summary>
        /// The carry limit and the fraction of it a visit may be counted on to carry.
        /// </summary>
        public const float CarryLimit = 300f;
        public const float CarryFraction = 0.85f;

        /// <summary>How many units one visit can carry, at least one, never more than there are stands.</summary>
        /// <remarks>
        /// An unknown unit weight answers the whole set.
        /// </remarks>
        public static int UnitsPerVisit(float unitWeight, int stands)
        {
            if (stands < 1)
            {
                // Zero stands is the only case that gives less than one.
                return 0;
            }
            if (float.IsNaN(unitWeight) || float.IsInfinity(unitWeight) || unitWeight <= 0f)
            {
                return stands;
            }

            // Example: 300 * 0.85 = 255. A weight of 50 gives 5.1, so 5 units. The 0.0001 keeps an
            // exact quotient such as 255 / 51 from landing on 4.999. Any weight over 255 still
            // gives 1.
            var allowed = (int)Math.Floor((CarryLimit * CarryFraction) / unitWeight + 0.0001);
            return Math.Max(1, Math.Min(stands, allowed));
        }

        /// <summary>
        /// The single item every stand takes, empty when the set does not show one.
        /// </summary>
        /// <remarks>
        /// A stand that names exactly one item is that item, several stands
        /// agreeing give it, any disagreement or a stand that names none gives
        /// nothing and the caller then asks which one is meant.
        /// </remarks>
        public static string CommonItem(IReadOnlyList<BossStandFacts> stands)
        {
            var common = "";
            if (stands == null || stands.Count == 0)
            {
                return "";
            }
            foreach (var stand in stands)
            {
                // A null stand, or a stand that names no item or several, means no single item.
                if (stand == null || stand.Accepts == null || stand.Accepts.Count != 1)
                {
                    return "";
                }
                if (common.Length == 0)
                {
                    // Matching ignores case, and the first stand's spelling is the one returned.
                    common = stand.Accepts[0] ?? "";
                }
                else if (!string.Equals(common, stand.Accepts[0], StringComparison.OrdinalIgnoreCase))
                {
                    return "";
                }
            }

            return common;
        }

        /// <summary>
        /// Which stands to fill, for the item the caller has decided on and with
        /// how many copies it holds.
        /// </summary>
        /// <remarks>
        /// <paramref name="wanted"/> empty means the item is taken from the set
        /// (<see cref="CommonItem"/>). <paramref name="have"/> tells how many of
        /// an item the companion is carrying. <paramref name="unitWeight"/> is 0
        /// when it is unknown.
        /// </remarks>
        public static BossStandPlan Plan(IReadOnlyList<BossStandFacts> stands, string wanted, Func<string, int> have, float fromX, float fromZ, float unitWeight = 0f)
        {
            var plan = new BossStandPlan();
            if (stands == null || stands.Count == 0)
            {
                return Stop(plan, BossStandBlock.NoStands, "no item stand of this altar is loaded within the bowl's range");
            }

            // Every stand is validated before anything is counted, so one unreadable stand stops
            // the plan with Total and Filled still at zero.
            foreach (var stand in stands)
            {
                if (stand == null || !stand.Valid)
                {
                    return Stop(plan, BossStandBlock.Unreadable, "an item stand of the altar could not be read");
                }
            }

            // A caller's wanted item overrides the set even when stands disagree; the Takes check
            // below still applies to each empty stand.
            var item = string.IsNullOrEmpty(wanted) ? CommonItem(stands) : wanted;
            if (item.Length == 0)
            {
                return Stop(plan, BossStandBlock.NoItem, "the item stands name no single offering item");
            }
            plan.Item = item;
            plan.Total = stands.Count;
            plan.PerVisit = UnitsPerVisit(unitWeight, stands.Count);
            // An unknown weight makes PerVisit the whole set, so a plan without a weight is never
            // multi-visit.
            plan.MultiVisit = unitWeight > 0f && plan.PerVisit < stands.Count;

            var empty = new List<BossStandFacts>();
            foreach (var stand in stands)
            {
                if (stand.Occupied)
                {
                    // An occupied stand with an unknown item (empty Attached) always blocks,
                    // because item is never empty here.
                    if (!string.Equals(stand.Attached, item, StringComparison.OrdinalIgnoreCase))
                    {
                        return Stop(plan, BossStandBlock.Blocked, "an item stand already holds " + (stand.Attached.Length == 0 ? "an unknown item" : stand.Attached) + " (not touched)");
                    }
                    plan.Filled++;
                    continue;
                }
                // Occupied is checked first, so a filled stand never blocks the plan for its
                // accepts list or its ward.
                if (!stand.Takes(item))
                {
                    return Stop(plan, BossStandBlock.WrongItem, "an item stand does not take " + item);
                }
                if (stand.Warded)
                {
                    return Stop(plan, BossStandBlock.Warded, "an item stand lies in a ward the companion may not use");
                }
                empty.Add(stand);
            }

            // A null counter reads as none held, and a negative count is clamped to zero.
            var held = have == null ? 0 : Math.Max(0, have.Invoke(item));
            var canFill = empty.Count;
            if (held < empty.Count)
            {
                plan.MissingUnits = empty.Count - held;
                // A shortfall stops the plan unless the weight is known and more than one visit is
                // needed, and at least one unit is held. Example: 4 empty stands, 2 held,
                // multi-visit gives Partial, MissingUnits 2 and 2 placements.
                if (!plan.MultiVisit || held < 1)
                {
                    return Stop(plan, BossStandBlock.NoItems, "the altar's " + stands.Count.ToString() + " item stands need " + empty.Count.ToString() + " more " + item + ", the companion holds " + held.ToString(CultureInfo.InvariantCulture));
                }

                plan.Partial = true;
                canFill = held;
            }

            var cursorX = fromX;
            var cursorZ = fromZ;
            // Greedy nearest neighbour. Each pick becomes the next starting point, so the order is
            // a chain from (fromX, fromZ), not a sort by distance from the start. Squared
            // horizontal distance is used, and ties go to the lower Id so the order is repeatable.
            while (empty.Count > 0 && plan.Placements.Count < canFill)
            {
                var best = 0;
                var bestDistance = float.MaxValue;
                for (var i = 0; i < empty.Count; i++)
                {
                    var dx = empty[i].X - cursorX;
                    var dz = empty[i].Z - cursorZ;
                    var distance = (dx * dx) + (dz * dz);
                    if (distance < bestDistance || (distance == bestDistance && empty[i].Id < empty[best].Id))
                    {
                        best = i;
                        bestDistance = distance;
                    }
                }

                var chosen = empty[best];
                empty.RemoveAt(best);
                plan.Placements.Add(new BossStandPlacement(chosen.Id, item, chosen.X, chosen.Y, chosen.Z));
                cursorX = chosen.X;
                cursorZ = chosen.Z;
            }

            plan.Detail = plan.Placements.Count == 0
                ? "all " + plan.Total.ToString() + " stands hold " + item
                : plan.Placements.Count.ToString() + " of " + plan.Total.ToString() + " stands to fill with " + item;
            if (plan.Partial)
            {
                plan.Detail += "; " + plan.MissingUnits.ToString() + " more " + item + " on a later visit (one load carries " + plan.PerVisit.ToString() + ")";
            }

            return plan;
        }

        private static BossStandPlan Stop(BossStandPlan plan, BossStandBlock block, string detail)
        {
            // Fields filled before the stop are kept, so Item, Total and a partial Filled count
            // can still be set on a blocked plan.
            plan.Block = block;
            plan.Detail = detail;
            return plan;
        }
    }

    /// <summary>
    /// Whether filling the altar's item stands is enabled.
    /// </summary>
    public static class BossStandGate
    {
        /// <summary>
        /// Static and mutable, so one value is shared by every caller in the process.
        /// </summary>
        public static bool Enabled = true;
    }
}
