/*
 * Describes a fuel-burning piece: its prefab, fuel item, burn seconds per unit and fuel capacity,
 * plus flags for building, refilling, infinite fuel and ignition. The constructor turns null names
 * into empty strings, so Valid can test them without null checks.
 */
using System;
namespace Altarex.Valheim.LivingCompanion.Core
{
    public sealed class BaseKeepingSpec
    {
        public string Prefab { get; }
        public string FuelItem { get; }
        public double SecondsPerFuel { get; }
        public float MaximumFuel { get; }
        public bool Buildable { get; }
        public bool EnabledPiece { get; }
        public bool CanRefill { get; }
        public bool Infinite { get; }
        public bool CanIgnite { get; }
        public BaseKeepingSpec(string prefab, string fuel, double seconds, float maximum, bool buildable,
            bool enabledPiece = true, bool canRefill = true, bool infinite = false, bool canIgnite = false)
        {
            Prefab = prefab ?? "";
            FuelItem = fuel ?? "";
            SecondsPerFuel = seconds;
            MaximumFuel = maximum;
            Buildable = buildable;
            EnabledPiece = enabledPiece;
            CanRefill = canRefill;
            Infinite = infinite;
            CanIgnite = canIgnite;
        }

        public bool Valid
        {
            get
            {
                // Valid requires names that pass StorageBudget.Text with limit 128, seconds in (0,
                // 10000000], and a whole finite capacity from 1 to 1000. The flags are not
                // checked.
                return StorageBudget.Text(Prefab, 128) && StorageBudget.Text(FuelItem, 128)
                    && StorageBudget.Finite(SecondsPerFuel) && SecondsPerFuel > 0 && SecondsPerFuel <= 10000000
                    && !float.IsNaN(MaximumFuel) && !float.IsInfinity(MaximumFuel)
                    && MaximumFuel >= 1 && MaximumFuel <= 1000 && MaximumFuel == Math.Floor(MaximumFuel);
            }
        }
    }
}
