/*
 * Holds the small value types the map sync passes between steps: the category filter taken from
 * settings, a snapshot of one pin the tracker owns, and one planned pin operation.
 * MapMarkerPlanner.Diff reads MapPinSnapshot values and emits MapPinOp values, and Limit orders
 * those operations partly by IsDanger.
 */
namespace Altarex.Valheim.LivingCompanion.Core.Places
{
    /// <summary>Runtime settings after applying the shared settings contract.</summary>
    public struct MapMarkerPolicy
    {
        /// <summary>
        /// This is the master switch. When it is false, both Allows overloads return false.
        /// </summary>
        public bool Enabled;
        public bool Food;
        public bool Resources;
        public bool Dangers;
        /// <summary>
        /// Ores follow Resources only when this is true. When it is false, as in Default, ores stay
        /// allowed even with Resources off.
        /// </summary>
        public bool OreOff;

        /// <summary>Everything on.</summary>
        public static MapMarkerPolicy Default =>
            new MapMarkerPolicy { Enabled = true, Food = true, Resources = true, Dangers = true };

        public bool Allows(MapMarkerCategory category, MapMarkerSubkind subkind)
        {
            // The range test covers every subkind that lies numerically from CopperOre through
            // OtherOre.
            if (category == MapMarkerCategory.Resource
                && subkind >= MapMarkerSubkind.CopperOre && subkind <= MapMarkerSubkind.OtherOre)
            {
                // With Enabled true, Resources false and OreOff false, this gives true, so ore
                // pins remain while other resource subkinds fall through to Allows(category) and
                // are hidden.
                return Enabled && (Resources || !OreOff);
            }

            return Allows(category);
        }

        public bool Allows(MapMarkerCategory category)
        {
            if (!Enabled)
            {
                return false;
            }

            switch (category)
            {
                case MapMarkerCategory.Food:
                    return Food;

                case MapMarkerCategory.Resource:
                    return Resources;

                case MapMarkerCategory.Danger:
                    return Dangers;

                // Death, None and any other category always return false here.
                default:
                    return false;
            }
        }
    }

    /// <summary>What the tracker currently owns and where it believes the icon is.</summary>
    public readonly struct MapPinSnapshot
    {
        public int Handle { get; }
        public float X { get; }
        public float Z { get; }
        public string Name { get; }
        public string Icon { get; }

        public MapPinSnapshot(int handle, float x, float z, string name, string icon)
        {
            Handle = handle;
            X = x;
            Z = z;
            // A null name or icon becomes empty, so the ordinal comparisons in Diff never see
            // null.
            Name = name ?? "";
            Icon = icon ?? "";
        }
    }

    /// <summary>One icon operation against the shared map.</summary>
    public sealed class MapPinOp
    {
        public MapPinOpKind Kind { get; }
        public int Handle { get; }
        public MapMarker Marker { get; }
        public string Name { get; }
        public string Icon { get; }

        public MapPinOp(MapPinOpKind kind, int handle, MapMarker marker, string name, string icon)
        {
            Kind = kind;
            Handle = handle;
            Marker = marker;
            Name = name ?? "";
            Icon = icon ?? "";
        }

        /// <summary>Danger icons are protected from overflow trimming.</summary>
        public bool IsDanger => Marker != null && Marker.IsDanger;
    }
}
